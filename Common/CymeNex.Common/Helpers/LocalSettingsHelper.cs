/*
 * Stores each setting as a JSON file named key.json in the settings folder, encrypting the file
 * content when the caller asks. GetSetting reverses AddUpdateSetting, and the same isEncrypted
 * flag must be used for a key on both sides; otherwise decryption or JSON parsing fails. Neither
 * method throws. Failures are logged, and the methods return false or (false, default).
 */
using CymeNex.Common.Encryption;
using CymeNex.Common.Logs;
using Newtonsoft.Json;
using System;
using System.IO;

namespace CymeNex.Common.Helpers
{
    /// <summary>
    /// The product's local settings store: one JSON file a key in the settings folder, encrypted or not.
    /// </summary>
    public static class LocalSettingsHelper
    {
        /// <summary>
        /// This lock serializes file access between threads of this process only; it does not
        /// coordinate with other processes that use the same files.
        /// </summary>
        private static readonly object _lock = new object();

        private static string GetSettingFilePath(string key)
        {
            return Path.Combine(OnlineClientHelper.GetSettingsFolderPath(), key + ".json");
        }

        public static bool AddUpdateSetting(string key, object value, bool isEncrypted)
        {
            try
            {
                // Serialization and encryption run outside the lock, so the lock covers only the
                // folder creation and the file write.
                string content = JsonConvert.SerializeObject(value);
                if (isEncrypted)
                {
                    content = SymmetricKeyEncryptionHelper.EncryptString(content);
                }

                lock (_lock)
                {
                    Directory.CreateDirectory(OnlineClientHelper.GetSettingsFolderPath());
                    // WriteAllText replaces the whole file, so the last writer of a key wins.
                    File.WriteAllText(GetSettingFilePath(key), content);
                }
                return true;
            }
            catch (Exception ex)
            {
                LogsManager.Log(ex);
            }
            return false;
        }

        /// <summary>
        /// Item1 tells whether the setting was found, Item2 is its value.
        /// </summary>
        public static Tuple<bool, T> GetSetting<T>(string key, bool isEncrypted)
        {
            try
            {
                string filePath = GetSettingFilePath(key);
                // A missing file returns (false, default) without logging anything.
                if (File.Exists(filePath))
                {
                    string content;
                    lock (_lock)
                    {
                        content = File.ReadAllText(filePath);
                    }
                    if (isEncrypted)
                    {
                        content = SymmetricKeyEncryptionHelper.DecryptString(content);
                    }
                    // Item1 is true even when the content deserializes to null or default, for
                    // example a file containing the JSON literal null.
                    return Tuple.Create(true, JsonConvert.DeserializeObject<T>(content));
                }
            }
            catch (Exception ex)
            {
                LogsManager.Log(ex);
            }
            // A decryption or parse failure also ends here, so a corrupt file looks the same to
            // callers as an absent one.
            return Tuple.Create(false, default(T));
        }
    }
}
