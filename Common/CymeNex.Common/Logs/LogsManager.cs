/*
 * Appends timestamped lines to OnlineClient.log in the logs folder. Every Log overload ends in
 * Log(string, LogType), which formats the line and appends it under a lock. It retries up to three
 * times when the file is busy. Logging never throws to the caller; a line that cannot be written
 * is dropped. EF only reports whether the plaintext.flag file exists in the logs folder.
 */
using CymeNex.Common.Helpers;
using System;
using System.IO;

namespace CymeNex.Common.Logs
{
    /// <summary>
    /// The enum name is written in brackets on each line, for example [INFO].
    /// </summary>
    public enum LogType
    {
        INFO,
        FILE
    }

    /// <summary>
    /// Writes timestamped lines to the product's log file.
    /// </summary>
    public static class LogsManager
    {
        private static readonly object _lock = new object();

        internal static string LogFilePath => Path.Combine(OnlineClientHelper.GetLogsFolderPath(), "OnlineClient.log");

        /// <summary>
        /// True when logs are written in plain text: the flag file plaintext.flag waits in the logs folder.
        /// </summary>
        public static bool EF => File.Exists(Path.Combine(OnlineClientHelper.GetLogsFolderPath(), "plaintext.flag"));

        public static void Log(string message)
        {
            Log(message, LogType.INFO);
        }

        public static void Log(string message, LogType logType)
        {
            // The timestamp uses local time with milliseconds and is taken once, before any
            // retries.
            string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{logType}] {message}{Environment.NewLine}";
            lock (_lock)
            {
                // Three attempts 20 ms apart; after a third IOException the loop ends and the line
                // is lost.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        Directory.CreateDirectory(OnlineClientHelper.GetLogsFolderPath());
                        File.AppendAllText(LogFilePath, line);
                        return;
                    }
                    catch (IOException)
                    {
                        // Another process writes the file: try again
                        System.Threading.Thread.Sleep(20);
                    }
                    catch (Exception)
                    {
                        // Any other error, such as a denied folder, drops the line at once with no
                        // retry.
                        return;
                    }
                }
            }
        }

        public static void Log(Exception ex)
        {
            Log(ex, LogType.INFO);
        }

        public static void Log(Exception ex, LogType logType)
        {
            // String concatenation uses the exception's ToString, which includes its type, message
            // and stack trace.
            Log("Exception: " + ex, logType);
        }
    }
}
