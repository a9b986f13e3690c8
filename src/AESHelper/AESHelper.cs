/*
 * Encrypts strings with AES into Base64 text and reverses it, using one key and IV held in static
 * fields so both directions match. DecryptConnectionString decrypts a value only when it lacks a
 * "data source=" marker, so plain connection strings pass through unchanged.
 */
using System;
using System.Security.Cryptography;

namespace VelreRa.AESHelper
{
    public static class AESHelper
    {
        private static readonly byte[] AesIv = new byte[16];

        /// <summary>
        /// 32 bytes, so CreateEncryptor and CreateDecryptor run AES with a 256-bit key.
        /// </summary>
        private static readonly byte[] AesKey = new byte[32];

        public static string EncryptString(string strToEncrypt)
        {
            // Throws on null or empty input, while DecryptString returns such input unchanged.
            if (string.IsNullOrEmpty(strToEncrypt)) throw new ArgumentNullException("strToEncrypt", "The string to encrypt must not be null or empty.");

            using (AesManaged aes = new AesManaged())
            {
                var encryptor = aes.CreateEncryptor(AesKey, AesIv);
                var strBytes = new System.Text.UTF8Encoding().GetBytes(strToEncrypt);
                // TransformFinalBlock pads the last block, so 5 UTF-8 bytes become 16 cipher bytes
                // and then 24 Base64 characters.
                var base64EncryptedString = Convert.ToBase64String(encryptor.TransformFinalBlock(strBytes, 0, strBytes.Length));
                return base64EncryptedString;
            }
        }

        public static string DecryptString(string base64EncryptedString)
        {
            if (string.IsNullOrEmpty(base64EncryptedString)) return base64EncryptedString;

            using (AesManaged aes = new AesManaged())
            {
                var decryptor = aes.CreateDecryptor(AesKey, AesIv);
                var strBytes = Convert.FromBase64String(base64EncryptedString);
                var decryptedString = new System.Text.UTF8Encoding().GetString(decryptor.TransformFinalBlock(strBytes, 0, strBytes.Length));
                return decryptedString;
            }
        }

        public static string DecryptConnectionString(string connString)
        {
            // A case-insensitive "data source=" means the text is already a plain connection
            // string, and whitespace-only input also passes through unchanged.
            if (!string.IsNullOrWhiteSpace(connString) && connString.IndexOf("data source=", StringComparison.OrdinalIgnoreCase) == -1)
                return DecryptString(connString);
            return connString;
        }
    }
}
