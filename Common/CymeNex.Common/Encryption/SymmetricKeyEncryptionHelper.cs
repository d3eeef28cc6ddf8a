/*
 * Turns a string into Base64 AES ciphertext and back, using a fixed key and IV.
 * LocalSettingsHelper uses it for settings stored with isEncrypted set. Text is recoverable only
 * by DecryptString, because both methods set the same key and IV.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CymeNex.Common.Encryption
{
    /// <summary>
    /// AES encryption of text, as Base64, with the product's key.
    /// </summary>
    public static class SymmetricKeyEncryptionHelper
    {
        private const string Key = "CymeNexOnlineClientLocalDataKey1";

        public static string EncryptString(string plainText)
        {
            using (Aes aes = Aes.Create())
            {
                // The key string is 32 characters, so it gives 32 UTF-8 bytes, and Aes therefore
                // runs as AES-256.
                aes.Key = Encoding.UTF8.GetBytes(Key);
                aes.IV = new byte[16];
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    using (StreamWriter streamWriter = new StreamWriter(cryptoStream))
                    {
                        streamWriter.Write(plainText);
                    }
                    // ToArray is read only after the writer and CryptoStream are disposed;
                    // disposing flushes the final padded block, and reading earlier would cut off
                    // the ciphertext.
                    return Convert.ToBase64String(memoryStream.ToArray());
                }
            }
        }

        public static string DecryptString(string cipherText)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(Key);
                aes.IV = new byte[16];
                // Text that is not Base64 throws FormatException here. Ciphertext from another key
                // or IV usually fails on padding during the read. Both errors reach the caller,
                // and LocalSettingsHelper catches them.
                using (MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(cipherText)))
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (StreamReader streamReader = new StreamReader(cryptoStream))
                {
                    return streamReader.ReadToEnd();
                }
            }
        }
    }
}
