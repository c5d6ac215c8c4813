using System;
using System.Security.Cryptography;
using System.Text;

namespace Marshal
{
    /// <summary>
    /// Symmetric encryption of short texts, such as the passwords kept in model files: AES with a
    /// 256-bit key and a 128-bit IV derived (SHA-256, MD5) from the given strings. Encrypt returns
    /// Base64 text, which Decrypt takes back.
    /// </summary>
    public class Encryption
    {
        private byte[] _key;
        private byte[] _iv;

        public Encryption(string key, string iv)
        {
            using (SHA256 sha = SHA256.Create())
            {
                _key = sha.ComputeHash(Encoding.UTF8.GetBytes(key ?? ""));
            }
            using (MD5 md5 = MD5.Create())
            {
                _iv = md5.ComputeHash(Encoding.UTF8.GetBytes(iv ?? ""));
            }
        }

        public string Encrypt(string s)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(_key, _iv))
            {
                byte[] plain = Encoding.UTF8.GetBytes(s ?? "");
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public string Decrypt(string s)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(_key, _iv))
            {
                byte[] cipher = Convert.FromBase64String(s ?? "");
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        public static string ToBase64(string s)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""));
        }

        public static string FromBase64(string s)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(s ?? ""));
        }
    }
}
