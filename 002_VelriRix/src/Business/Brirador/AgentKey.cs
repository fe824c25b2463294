using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelriRix.Business.Brirador
{
    /// <summary>
    /// This PC's RSA 2048 key. Brirador knows the agent by it: polls and pairings are signed with it
    /// (RS256 over a fixed message), and the secrets Brirador pushes are sealed to it for one place
    /// (workspace, connection, field). The private key is kept in brirador-agent.key protected like
    /// <see cref="SecretProtector"/>, so the file opens only on this PC. The key id is the RFC 7638
    /// JWK thumbprint; the fingerprint is its first 64 bits as people read them.
    /// </summary>
    public sealed class AgentKey : IDisposable
    {
        private const string SealPrefix = "sealed:";
        private const string CodeSymbols = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
        private readonly RSACryptoServiceProvider rsa;

        private AgentKey(RSACryptoServiceProvider rsa)
        {
            this.rsa = rsa;
            var parameters = rsa.ExportParameters(false);
            Modulus = Base64Url(parameters.Modulus);
            Exponent = Base64Url(parameters.Exponent);
            KeyId = Thumbprint(Modulus, Exponent);
            Fingerprint = FingerprintOf(KeyId);
        }

        public static string DefaultPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "brirador-agent.key"); }
        }

        public string KeyId { get; private set; }
        public string Fingerprint { get; private set; }
        public string Modulus { get; private set; }
        public string Exponent { get; private set; }

        /// <summary>Opens the key at <paramref name="path"/>, or creates and stores a new one; throws when the file does not open here.</summary>
        public static AgentKey LoadOrCreate(string path, out bool created)
        {
            created = false;
            if (File.Exists(path))
            {
                var text = File.ReadAllText(path).Trim();
                if (!SecretProtector.IsProtected(text))
                {
                    throw new CryptographicException("The agent key is not protected for this PC.");
                }
                string xml;
                try { xml = SecretProtector.Reveal(text); }
                catch (FormatException) { throw new CryptographicException("The agent key file is damaged."); }
                var loaded = NewRsa(2048);
                try { loaded.FromXmlString(xml); }
                catch (Exception ex) when (!(ex is CryptographicException)) { loaded.Dispose(); throw new CryptographicException("The agent key file is damaged."); }
                return new AgentKey(loaded);
            }
            var key = CreateEphemeral(2048);
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporary, SecretProtector.Protect(key.rsa.ToXmlString(true)), new UTF8Encoding(false));
            File.Move(temporary, path);
            created = true;
            return key;
        }

        public static AgentKey CreateEphemeral(int bits)
        {
            return new AgentKey(NewRsa(bits));
        }

        private static RSACryptoServiceProvider NewRsa(int bits)
        {
            return new RSACryptoServiceProvider(bits) { PersistKeyInCsp = false };
        }

        /// <summary>The code a person typed, upper case without dashes or spaces; null unless it is 9 symbols without 0, 1, I or O.</summary>
        public static string NormalizePairingCode(string typed)
        {
            if (typed == null) return null;
            var code = typed.Replace("-", string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
            return code.Length == 9 && code.All(c => CodeSymbols.IndexOf(c) >= 0) ? code : null;
        }

        /// <summary>RFC 7638 SHA-256 thumbprint of an RSA public key, base64url.</summary>
        public static string Thumbprint(string n, string e)
        {
            var canonical = "{\"e\":" + JsonConvert.ToString(e) + ",\"kty\":\"RSA\",\"n\":" + JsonConvert.ToString(n) + "}";
            using (var sha = SHA256.Create())
                return Base64Url(sha.ComputeHash(Encoding.UTF8.GetBytes(canonical)));
        }

        /// <summary>The first 8 bytes of a key id as "XXXX XXXX XXXX XXXX"; null when it is not a key id.</summary>
        public static string FingerprintOf(string keyId)
        {
            byte[] raw;
            try { raw = FromBase64Url(keyId); }
            catch (FormatException) { return null; }
            if (raw == null || raw.Length != 32) return null;
            var hex = BitConverter.ToString(raw, 0, 8).Replace("-", string.Empty);
            return hex.Substring(0, 4) + " " + hex.Substring(4, 4) + " " + hex.Substring(8, 4) + " " + hex.Substring(12, 4);
        }

        /// <summary>Where a sealed secret belongs: it opens only for the same workspace, connection and field.</summary>
        public static string PlaceOf(string workspaceId, string connectionName, string field)
        {
            return new JArray(workspaceId ?? string.Empty, connectionName ?? string.Empty, field ?? string.Empty).ToString(Formatting.None);
        }

        public static bool IsSealed(string value)
        {
            return value != null && value.StartsWith(SealPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Seals a secret to the key (n, e) for one place: a random AES-256 key and HMAC key, wrapped with RSA-OAEP;
        /// the text AES-CBC encrypted; the HMAC-SHA256 covers the place, the IV and the cipher text.
        /// </summary>
        public static string Seal(string n, string e, string plaintext, string place)
        {
            var keys = new byte[64];
            var iv = new byte[16];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(keys);
                random.GetBytes(iv);
            }
            byte[] wrapped;
            using (var rsa = NewRsa(2048))
            {
                rsa.ImportParameters(new RSAParameters { Modulus = FromBase64Url(n), Exponent = FromBase64Url(e) });
                wrapped = rsa.Encrypt(keys, true);
            }
            byte[] cipher;
            using (var aes = Aes.Create())
            using (var encryptor = aes.CreateEncryptor(keys.Take(32).ToArray(), iv))
            {
                var data = Encoding.UTF8.GetBytes(plaintext);
                cipher = encryptor.TransformFinalBlock(data, 0, data.Length);
            }
            return SealPrefix + Base64Url(wrapped) + "." + Base64Url(iv) + "." + Base64Url(cipher) + "." + Base64Url(Mac(keys, place, iv, cipher));
        }

        /// <summary>Opens a sealed secret for a place; CryptographicException for another key, another place or a malformed value.</summary>
        public string Unseal(string sealedValue, string place)
        {
            if (!IsSealed(sealedValue)) throw new CryptographicException("The value is not sealed.");
            var parts = sealedValue.Substring(SealPrefix.Length).Split('.');
            if (parts.Length != 4) throw new CryptographicException("The sealed value is malformed.");
            byte[] wrapped, iv, cipher, mac;
            try
            {
                wrapped = FromBase64Url(parts[0]);
                iv = FromBase64Url(parts[1]);
                cipher = FromBase64Url(parts[2]);
                mac = FromBase64Url(parts[3]);
            }
            catch (FormatException)
            {
                throw new CryptographicException("The sealed value is malformed.");
            }
            var keys = rsa.Decrypt(wrapped, true);
            if (keys.Length != 64 || iv.Length != 16) throw new CryptographicException("The sealed value is malformed.");
            var expected = Mac(keys, place, iv, cipher);
            var difference = expected.Length ^ mac.Length;
            for (var i = 0; i < expected.Length && i < mac.Length; i++) difference |= expected[i] ^ mac[i];
            if (difference != 0) throw new CryptographicException("The sealed value does not open here.");
            using (var aes = Aes.Create())
            using (var decryptor = aes.CreateDecryptor(keys.Take(32).ToArray(), iv))
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
        }

        private static byte[] Mac(byte[] keys, string place, byte[] iv, byte[] cipher)
        {
            using (var hmac = new HMACSHA256(keys.Skip(32).ToArray()))
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(place ?? string.Empty).Concat(new byte[] { 0 }).Concat(iv).Concat(cipher).ToArray());
        }

        /// <summary>The public key as a JWK: kty, n and e only.</summary>
        public JObject ToJwk()
        {
            return new JObject { ["kty"] = "RSA", ["n"] = Modulus, ["e"] = Exponent };
        }

        private static string PollMessage(string wsId, string agentId, long ts)
        {
            return "brirador-poll\n" + wsId + "\n" + agentId + "\n" + ts.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string PairMessage(string code, string agentId, long ts)
        {
            return "brirador-pair\n" + code + "\n" + agentId + "\n" + ts.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public string SignPoll(string wsId, string agentId, long ts) { return Sign(PollMessage(wsId, agentId, ts)); }

        public string SignPair(string code, string agentId, long ts) { return Sign(PairMessage(code, agentId, ts)); }

        private string Sign(string message)
        {
            return Base64Url(rsa.SignData(Encoding.UTF8.GetBytes(message), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        public static bool VerifyPoll(JObject jwk, string wsId, string agentId, long ts, string sig)
        {
            return Verify(jwk, sig, PollMessage(wsId, agentId, ts));
        }

        public static bool VerifyPair(JObject jwk, string code, string agentId, long ts, string sig)
        {
            return Verify(jwk, sig, PairMessage(code, agentId, ts));
        }

        /// <summary>True when <paramref name="sig"/> is the RS256 signature of the message by the JWK's key; false for anything malformed.</summary>
        public static bool Verify(JObject jwk, string sig, string message)
        {
            try
            {
                if (jwk == null || (string)jwk["kty"] != "RSA" || sig == null || message == null) return false;
                using (var rsa = NewRsa(2048))
                {
                    rsa.ImportParameters(new RSAParameters { Modulus = FromBase64Url((string)jwk["n"]), Exponent = FromBase64Url((string)jwk["e"]) });
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(message), FromBase64Url(sig), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string Base64Url(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] FromBase64Url(string text)
        {
            if (text == null) throw new FormatException("No value.");
            var padded = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(padded + new string('=', (4 - padded.Length % 4) % 4));
        }

        public void Dispose()
        {
            rsa.Dispose();
        }
    }
}
