/*
 * Builds the product's folder paths under the machine-wide common application data folder, and
 * starts the worker extension in the user's session. The logs, settings and jobs paths are used by
 * LogsManager, LocalSettingsHelper and CustomJobHelper. Most of these getters only combine paths;
 * GetKioskFolderPath also creates its folder. The caller must create any other folder before using
 * it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace CymeNex.Common.Helpers
{
    /// <summary>
    /// The product's folders under the machine's common application data folder, and its helper programs.
    /// </summary>
    public static partial class OnlineClientHelper
    {
        internal const string ProductName = "Ixvator";
        internal const string OnlineClientWorkerExtensionName = "OnlineClientWorkerExt";

        internal static string GetProductFolderPath()
        {
            // CommonApplicationData is machine-wide rather than per user, so the agent, its
            // services and the worker all resolve the same folders.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ProductName);
        }

        internal static string GetLogsFolderPath() => Path.Combine(GetProductFolderPath(), "logs");

        internal static string GetSettingsFolderPath() => Path.Combine(GetProductFolderPath(), "settings");

        internal static string GetJobsFolderPath() => Path.Combine(GetProductFolderPath(), "jobs");

        public static string GetKioskFolderPath()
        {
            // CreateDirectory does nothing if the folder already exists, and its FullName is the
            // absolute path, so every call returns the kiosk folder and makes sure it exists.
            return Directory.CreateDirectory(Path.Combine(GetProductFolderPath(), "kiosk")).FullName;
        }

        public static string GetKioskWatchdogFolder()
        {
            // Only the kiosk folder is created; the watchdog subfolder under it is not.
            return Path.Combine(GetKioskFolderPath(), "watchdog");
        }

        public static string GetLostModeFilePath()
        {
            return Path.Combine(GetProductFolderPath(), "LostMode.txt");
        }

        public static string GetAgentRecoveryJobInfoFolderPath()
        {
            return Path.Combine(GetProductFolderPath(), "AgentRecovery");
        }

        /// <summary>
        /// Starts the worker's extension program, which lies beside the caller, in the logged-on user's session.
        /// </summary>
        public static Process StartOnlineClientWorkerExtension(string args)
        {
            // The extension is looked for beside the running program's base directory, not in the
            // product folder.
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // The ".exe" suffix is added only on Windows; on other systems the bare file name is
            // used.
            string file = Path.Combine(baseDirectory, OnlineClientWorkerExtensionName + (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ".exe" : ""));
            // The window is hidden (visible is false). On Windows, a failed launch returns null
            // instead of throwing.
            return SystemProcessHelper.CreateProcessAsUser(file, args, baseDirectory, false);
        }
    }
}
