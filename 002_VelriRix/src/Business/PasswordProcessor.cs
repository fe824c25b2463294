using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace VelriRix.Business
{
    // Opens a password kept in jobs.json: AES (CBC, PKCS7) with Settings Key and IV as UTF-8 text, the cipher in Base64.
    public static class PasswordProcessor
    {
        public static string DecryptPassword(string key, string iv, string cipher)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(iv)))
            using (StreamReader reader = new StreamReader(new CryptoStream(new MemoryStream(Convert.FromBase64String(cipher)), decryptor, CryptoStreamMode.Read)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
