using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace Proclaim.cs
{
    // Reads the tokens the SSO hands out: lower-case hex of a 16-byte IV followed by the
    // AES-256-CBC ciphertext of the text; the key is the SHA-256 of appSettings token_key.
    public static class EncryptionHelper
    {
        public static string Decrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
                return "";
            byte[] data = new byte[cipherText.Length / 2];
            for (int i = 0; i < data.Length; i++)
                data[i] = Convert.ToByte(cipherText.Substring(i * 2, 2), 16);
            using (Aes aes = Aes.Create())
            using (SHA256 sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(ConfigurationManager.AppSettings["token_key"]));
                byte[] iv = new byte[16];
                Array.Copy(data, iv, 16);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 16, data.Length - 16));
            }
        }
    }
}
