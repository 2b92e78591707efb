using System;
using System.Security.Cryptography;
using System.Text;

namespace VelvoBex.Core.Utils
{
    /// <summary>
    /// AES-256-CBC with a fixed key and IV, so the same text always gives the same Base64 string
    /// (encoded file names are looked up by name).
    /// </summary>
    public static class DataEncryption
    {
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("Vb7Qm2Xc9Lr4Tz8Kp1Wn6Hd3Js5Fg0Ay");
        private static readonly byte[] IV = Encoding.ASCII.GetBytes("Ue4Rk8Zb2Nt6Pq1M");

        /// <summary>
        /// Lowercase hex of the SHA-256 of the UTF-8 bytes.
        /// </summary>
        public static string SHA256(string text)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var sb = new StringBuilder();
                foreach (var b in sha.ComputeHash(Encoding.UTF8.GetBytes(text)))
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        public static string AESEncryptString(string text)
        {
            using (var aes = CreateAes())
            using (var encryptor = aes.CreateEncryptor())
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        public static string AESDecryptString(string text)
        {
            using (var aes = CreateAes())
            using (var decryptor = aes.CreateDecryptor())
            {
                var bytes = Convert.FromBase64String(text);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        private static Aes CreateAes()
        {
            var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = Key;
            aes.IV = IV;
            return aes;
        }
    }
}
