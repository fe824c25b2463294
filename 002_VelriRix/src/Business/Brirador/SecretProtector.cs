using System;
using System.Security.Cryptography;
using System.Text;

namespace VelriRix.Business.Brirador
{
    /// <summary>
    /// Protects configuration secrets at rest with DPAPI, in the machine scope, so they
    /// decrypt for the service whether or not anyone is logged in.
    ///
    /// Protected values carry a "dpapi:" prefix, so a configuration file may hold plain secrets
    /// as well as protected ones.
    /// </summary>
    public static class SecretProtector
    {
        /// <summary>
        /// Matched ordinally and case-sensitively, so "DPAPI:" is treated as a plain value.
        /// </summary>
        public const string Prefix = "dpapi:";

        public static bool IsProtected(string value)
        {
            return value != null && value.StartsWith(Prefix, StringComparison.Ordinal);
        }

        public static string Protect(string plaintext)
        {
            if (plaintext == null)
            {
                throw new ArgumentNullException("plaintext");
            }

            var data = Encoding.UTF8.GetBytes(plaintext);
            try
            {
                // Machine scope lets any process on this machine decrypt the value. The value will
                // not decrypt on another machine.
                var protectedBytes = ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine);
                return Prefix + Convert.ToBase64String(protectedBytes);
            }
            finally
            {
                // Only this byte copy is cleared; the plaintext string itself stays in memory.
                Array.Clear(data, 0, data.Length);
            }
        }

        /// <summary>Reveals a protected value. Plain values pass through unchanged.</summary>
        public static string Reveal(string value)
        {
            // Null is returned as null.
            if (!IsProtected(value))
            {
                return value;
            }

            // Trim tolerates whitespace around the Base64 text. Bad Base64 throws FormatException,
            // and data protected on another machine throws CryptographicException.
            var raw = ProtectedData.Unprotect(Convert.FromBase64String(value.Substring(Prefix.Length).Trim()), null, DataProtectionScope.LocalMachine);
            try
            {
                return Encoding.UTF8.GetString(raw);
            }
            finally
            {
                Array.Clear(raw, 0, raw.Length);
            }
        }
    }
}
