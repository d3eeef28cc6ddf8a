/*
 * Wraps the global Serilog logger for the worker, writing to the console and to a daily rolling
 * file under the kiosk folder. Each log call prepends caller details (app name, line, source file,
 * member). The whole line is then either written as plain text or encrypted, depending on the
 * cached EF flag. The static constructor configures the logger before first use, and Dispose
 * writes a separator line and flushes it at shutdown.
 */
using CymeNex.Common.Encryption;
using CymeNex.Common.Helpers;
using CymeNex.Common.Logs;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.SystemConsole.Themes;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace OnlineClientWorker
{
    public static class WorkerLogger
    {
        /// <summary>
        /// Loaded lazily from LogsManager.EF on first read and cached for the rest of the process.
        /// </summary>
        private static bool? _ef;
        public static bool EF
        {
            get
            {
                if (_ef == null)
                {
                    _ef = LogsManager.EF;
                }
                return _ef.Value;
            }
        }

        static WorkerLogger()
        {
            // Configure the Serilog Logger
            try
            {
                _ef = null;
                var kioskFolderPath = OnlineClientHelper.GetKioskFolderPath();
                if (!string.IsNullOrWhiteSpace(kioskFolderPath))
                {
                    var watchdogLogFolder = Path.Combine(kioskFolderPath, Constants.WatchdogRootFolder, Constants.WatchdogLogFolder);
                    var workerLogFile = Path.Combine(watchdogLogFolder, Constants.WatchdogLogFile);
                    // Events from the Microsoft source below Warning are filtered out, and both
                    // sinks accept Information and above. The positional file arguments give no
                    // level switch, no buffering, no sharing and no flush interval. Files roll
                    // daily and also on reaching the size limit, and the retained-file cap prunes
                    // old files. If the kiosk folder is blank or setup throws, Log.Logger stays
                    // Serilog's default silent logger and every call here is dropped.
                    Log.Logger = new LoggerConfiguration()
                       .MinimumLevel.Override(Constants.MicrosoftName, LogEventLevel.Warning)
                       .Enrich.With(new Serilog.Enrichers.ThreadIdEnricher())
                       .Enrich.FromLogContext()
                       .WriteTo.Console(
                            restrictedToMinimumLevel: LogEventLevel.Information,
                            outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss}] [{Level:u4}][ThreadID = {ThreadId}] {Message:lj}{NewLine}{Exception}",
                            null,
                            null,
                            null,
                            AnsiConsoleTheme.Literate
                        )
                       .WriteTo.File(
                            workerLogFile,
                            restrictedToMinimumLevel: LogEventLevel.Information,
                            outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss}] [{Level:u4}][ThreadID = {ThreadId}] {Message:lj}{NewLine}{Exception}",
                            null,
                            fileSizeLimitBytes: Constants.LogFileSizeLimitBytes,
                            null,
                            false,
                            false,
                            null,
                            Serilog.RollingInterval.Day,
                            true,
                            Constants.RetainedLogFileCountLimit

                        )
                       .CreateLogger();
                }
            }
            catch
            {
                // Do nothing
            }
        }

        /// <summary>
        /// Re-evaluated on every log call. It uses the executable's file name without extension and
        /// falls back to the constant name when the path is unavailable or reading it throws.
        /// </summary>
        private static string GetAppName()
        {
            string appName = string.Empty;
            try
            {
                Process currentProcess = Process.GetCurrentProcess();
                var path = currentProcess?.MainModule?.FileName;
                if (!string.IsNullOrWhiteSpace(path))
                {
                    appName = Path.GetFileNameWithoutExtension(path);
                }
                else
                {
                    appName = Constants.OnlineClientWorkerAppName;
                }
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Exception occurred");
                appName = Constants.OnlineClientWorkerAppName;
            }
            return appName;
        }

        private static string ExtractFilenameFromPath(string sourceFilePath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(sourceFilePath))
                {
                    return Path.GetFileName(sourceFilePath);
                }
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Exception occurred");
            }
            return string.Empty;
        }

        private static string GetCallerInfo(string sourceFilePath, string memberName, int lineNumber)
        {
            try
            {
                var filename = ExtractFilenameFromPath(sourceFilePath);
                var appName = GetAppName();
                // For example, this yields "[MyApp Line:42 SettingsHandler.cs GetShellSettings]".
                return string.Format("[{0} Line:{1} {2} {3}]", appName, lineNumber, filename, memberName);
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Exception occurred");
            }
            return string.Empty;
        }

        /// <summary>
        /// Blank input gives an empty string. When EF is false, the whole line, caller details
        /// included, is encrypted. A failure is logged and an empty string is returned.
        /// </summary>
        private static string GetMessageToLog(string message)
        {
            try
            {
                var messageToLog = string.Empty;
                if (string.IsNullOrWhiteSpace(message))
                {
                    return messageToLog;
                }
                if (EF)
                {
                    messageToLog = message;
                }
                else
                {
                    messageToLog = SymmetricKeyEncryptionHelper.EncryptString(message);
                }

                return messageToLog;
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Exception occurred");
            }
            return string.Empty;
        }

        /// <summary>
        /// Blank messages are skipped. The text is passed to Serilog as a message template, so
        /// brace pairs in plain text are read as template holes. With the Information minimum
        /// configured above, Debug entries reach neither sink.
        /// </summary>
        public static void LogDebug(string message,
            [CallerFilePath] string sourceFilePath = "",
            [CallerMemberName] string memberName = "",
            [CallerLineNumber] int lineNumber = 0)
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                var callerDetails = GetCallerInfo(sourceFilePath, memberName, lineNumber);
                message = callerDetails + " : " + message;
                message = GetMessageToLog(message);
                Log.Debug(message);
            }
        }

        public static void LogInfo(string message,
            [CallerFilePath] string sourceFilePath = "",
            [CallerMemberName] string memberName = "",
            [CallerLineNumber] int lineNumber = 0)
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                var callerDetails = GetCallerInfo(sourceFilePath, memberName, lineNumber);
                message = callerDetails + " : " + message;
                message = GetMessageToLog(message);
                Log.Information(message);
            }
        }

        public static void LogError(string message,
            [CallerFilePath] string sourceFilePath = "",
            [CallerMemberName] string memberName = "",
            [CallerLineNumber] int lineNumber = 0)
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                var callerDetails = GetCallerInfo(sourceFilePath, memberName, lineNumber);
                message = callerDetails + " : " + message;
                message = GetMessageToLog(message);
                Log.Error(message);
            }
        }

        /// <summary>
        /// Unlike the other methods, this one always logs, even with an empty message, producing
        /// the caller details followed by " : ". It writes at Fatal level with the exception
        /// attached.
        /// </summary>
        public static void LogException(Exception ex, string message = "", 
                            [CallerFilePath] string sourceFilePath = "",
                            [CallerMemberName] string memberName = "",
                            [CallerLineNumber] int lineNumber = 0)
        {
            var callerDetails = GetCallerInfo(sourceFilePath, memberName, lineNumber);
            message = callerDetails + " : " + message;
            message = GetMessageToLog(message);
            Log.Fatal(ex, message);
        }

        /// <summary>
        /// After CloseAndFlush, Serilog resets Log.Logger to a silent logger, so any later call
        /// through this class is dropped.
        /// </summary>
        public static void Dispose()
        {
            LogInfo("====================================================================\r\n");
            Serilog.Log.CloseAndFlush();
        }

    }

}
