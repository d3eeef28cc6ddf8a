using System;
using System.IO;
using System.Reflection;

namespace NorvaVan.Bamboo.Logs
{
    /// <summary>
    /// NorvaVan's logger: timestamped lines in the file of the app, in the directory given to Initialize
    /// (until then, NorvaVan\Logs under the machine's common application data folder).
    /// </summary>
    public static class Bamboo
    {
        private static readonly object _lock = new object();
        private static string _logFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "NorvaVan", "Logs", (Assembly.GetEntryAssembly()?.GetName().Name ?? "NorvaVan") + ".log");

        /// <summary>
        /// The key, as text, with which NorvaVan's apps encrypt their data (AES-256).
        /// </summary>
        public static string EDK => "NorvaVanBambooDataEncryptionKey!";

        public static void Initialize(string directory, string appName)
        {
            _logFilePath = Path.Combine(directory, appName + ".log");
        }

        public static void LogInfo(string message) => Write("INFO", message);

        public static void LogError(string message) => Write("ERROR", message);

        public static void LogException(Exception ex) => Write("EXCEPTION", ex?.ToString());

        private static void Write(string level, string message)
        {
            try
            {
                lock (_lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath));
                    File.AppendAllText(_logFilePath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {message}{Environment.NewLine}");
                }
            }
            catch (Exception)
            {
                // Logging must never break the caller
            }
        }
    }
}
