using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Debug = UnityEngine.Debug;

namespace Solvira.PatientManager
{
    /// <summary>
	/// This class is used to encrypt/decrypt data send through socket.
	/// </summary>
    public static class Encryption
    {
        /// <summary>
        /// Getter for the encryption key using arbitrary salt.
        /// </summary>
        private static byte[] EncryptionKey => Encoding.UTF8.GetBytes("ENCRYPTION_KEY_PLACEHOLDER_32BYT");
        
        /// <summary>
        /// Getter for the encryption Initialization Vector using arbitrary salt.
        /// </summary>
        private static byte[] EncryptionIV => Encoding.UTF8.GetBytes("IV_PLACEHOLDER16");
        
        /// <summary>
        /// Getter for the encoding used during the encryption/decryption process.
        /// </summary>
        private static Encoding FileEncoding => Encoding.UTF8;
        
        /// <summary>
        /// Encrypts a message using AES encryption.
        /// </summary>
        /// <param name="message">The message to encrypt.</param>
        /// <returns>The encrypted message.</returns>
        public static string Encrypt(string message)
        {
            string encryptedMessage = "";
            var bytes = FileEncoding.GetBytes(message);
            using (Aes encryptor = Aes.Create())
            {
                // Aes accepts only 16, 24 or 32-byte keys and a 16-byte IV, so those strings must
                // encode to those lengths.
                encryptor.Key = EncryptionKey;
                encryptor.IV = EncryptionIV;
                using (var memoryStream = new MemoryStream())
                {
                    using (var cryptoStream = new CryptoStream(memoryStream, encryptor.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(bytes, 0, bytes.Length);
                        // Closing flushes the final padded block. Without it the last block is
                        // missing. ToArray still works once the MemoryStream is closed.
                        cryptoStream.Close();
                    }
                    // Default PKCS7 padding rounds up to whole blocks: a 5-byte message becomes 16
                    // bytes, or 24 Base64 characters.
                    encryptedMessage = System.Convert.ToBase64String(memoryStream.ToArray());
                }
            }
            return encryptedMessage;
        }
        
        /// <summary>
        /// Decrypts a message using AES encryption.
        /// </summary>
        /// <param name="message">The message to decrypt.</param>
        /// <returns>The decrypted message.</returns>
        public static string Decrypt(string message)
        {
            // Plain JSON objects pass through unchanged. Base64 has no braces, so ciphertext never
            // matches this test.
            if (message.StartsWith("{") && message.EndsWith("}")) return message;
            string decryptedMessage = "";
            // Non-Base64 input throws here. A wrong key or bad padding throws when the stream
            // closes.
            byte[] bytes = System.Convert.FromBase64String(message);
            using (Aes encryptor = Aes.Create())
            {
                encryptor.Key = EncryptionKey;
                encryptor.IV = EncryptionIV;
                using (var memoryStream = new MemoryStream())
                {
                    using (var cryptoStream = new CryptoStream(memoryStream, encryptor.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(bytes, 0, bytes.Length);
                        cryptoStream.Close();
                    }
                    decryptedMessage = FileEncoding.GetString(memoryStream.ToArray());
                }
            }
            return decryptedMessage;
        }
    }
}
