/*
 * Turns strings into Base64 text with AES and back again. The key is the UTF-8 bytes of
 * Bamboo.EDK, and the same fixed 16-byte IV is used every time, so DecryptString reverses
 * EncryptString only when both see the same key value. In either direction a failure is logged
 * with the caller's description and the method returns an empty string. A decrypted empty
 * plaintext also comes back as an empty string.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NorvaVan.Dialog.UI.Helpers
{
    using NorvaVan.Bamboo.Logs;

    public class EncryptionHelper
    {
        public static string EncryptString(string plainText, string description = "")
        {
            try
            {
                // A fresh array built the same way as the one in DecryptString, so both sides
                // always use an identical IV.
                byte[] iv = new byte[16];

                byte[] array;

                using (Aes aes = Aes.Create())
                {
                    // The byte count must be a length AES accepts (16, 24 or 32). Any other length
                    // makes this setter throw, and the method then returns "".
                    aes.Key = Encoding.UTF8.GetBytes(Bamboo.EDK);
                    aes.IV = iv;

                    ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                        {
                            using (StreamWriter streamWriter = new StreamWriter(cryptoStream))
                            {
                                streamWriter.Write(plainText);
                            }

                            // Read only after the StreamWriter's using block ends: disposing it
                            // flushes and closes the CryptoStream, which writes the final padded
                            // block. ToArray still works on the closed MemoryStream.
                            array = memoryStream.ToArray();
                        }
                    }
                }

                // Example: a 5-character ASCII plaintext is 5 bytes, padded to one 16-byte block,
                // which gives 24 Base64 characters.
                return Convert.ToBase64String(array);
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }

            Bamboo.LogError("Unable to encrypt the string for " + description);

            return "";
        }

        public static string DecryptString(string cipherText, string description = "")
        {
            try
            {
                byte[] iv = new byte[16];
                // Text that is not valid Base64 throws FormatException here. A wrong key or
                // damaged data usually fails later, while reading, with a padding error. Both are
                // logged and give "".
                byte[] buffer = Convert.FromBase64String(cipherText);

                using (Aes aes = Aes.Create())
                {
                    aes.Key = Encoding.UTF8.GetBytes(Bamboo.EDK);
                    aes.IV = iv;
                    ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                    using (MemoryStream memoryStream = new MemoryStream(buffer))
                    {

                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                        {

                            using (StreamReader streamReader = new StreamReader(cryptoStream))
                            {
                                return streamReader.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Bamboo.LogException(exception);
            }

            Bamboo.LogError("Unable to decrypt the string for " + description);

            return "";
        }
    }
}
