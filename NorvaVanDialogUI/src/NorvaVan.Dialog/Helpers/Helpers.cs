/*
 * Builds the dialog app's paths under NorvaVan\Dialog in common application data and wraps file
 * access. ReadJson and DeleteFile log failures through Bamboo and swallow them. CreateDirectory
 * and CreateFileAndWriteContent let exceptions reach the caller.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace NorvaVan.Dialog.Helpers
{
    using NorvaVan.Bamboo.Logs;

    /// <summary>
    /// The dialog's folders, under NorvaVan\Dialog in the machine's common application data folder.
    /// </summary>
    public static class GenericHelper
    {
        public static string GetCommonApplicationDataDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorvaVan", "Dialog");
        }

        public static string GetDialogOutputFolder() => Path.Combine(GetCommonApplicationDataDirectory(), "Output");

        public static string GetBambooLogsDirectory() => Path.Combine(GetCommonApplicationDataDirectory(), "Logs");

        /// <summary>
        /// Returns the folder the running app was loaded from, which is separate from the data
        /// folders above.
        /// </summary>
        public static string GetInstallationDirectory() => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Blank or whitespace text gives default(T), which is null for reference types, instead of
        /// a parse error.
        /// </summary>
        public static T JsonDeserializeObject<T>(this string json)
        {
            return string.IsNullOrWhiteSpace(json) ? default(T) : JsonConvert.DeserializeObject<T>(json);
        }
    }

    public static class DirectoryHelper
    {
        public static void CreateDirectory(string directory)
        {
            Directory.CreateDirectory(directory);
        }

        /// <summary>
        /// A missing file, an unreadable file and bad JSON all end as a logged exception and
        /// default(T). Callers cannot tell these apart from a file that is blank.
        /// </summary>
        public static T ReadJson<T>(string filePath)
        {
            try
            {
                return File.ReadAllText(filePath).JsonDeserializeObject<T>();
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
            return default(T);
        }

        public static void DeleteFile(string filePath)
        {
            // File.Delete does nothing for a missing file. Other failures, such as a locked file,
            // are logged and swallowed.
            try
            {
                File.Delete(filePath);
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }
        }

        public static void CreateFileAndWriteContent(string filePath, string content)
        {
            // Creates the parent folder first so the write works on a fresh machine; any existing
            // content is replaced.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllText(filePath, content);
        }
    }
}
