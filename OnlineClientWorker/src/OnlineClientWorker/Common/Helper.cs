/*
 * Gathers the worker's process, allow-list and settings helpers into one static class. Allow and
 * block lists are merged from the shared WorkerSettings singleton, and GetConsolidatedApps then
 * drops any blocked entry that also matches an allowed one. Running processes are read through WMI
 * and ended with KillProcess, which leaves session 0 processes alone and does nothing while an
 * upgrade or winget marker file is present. User-specific facts (user name, profile folders, shell
 * registry state) come from launching OnlineClientWorkerExt, polling until it exits, then reading
 * and deleting an answer file in the config folder. Callers that read such a file hold
 * WorkerExtensionLock for the whole exchange, so two of them never share a file.
 */
using CymeNex.Common.Api.ApiResponses;
using CymeNex.Common.Helpers;
using CymeNex.Common.Model.Exe;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;

namespace OnlineClientWorker
{
    /// <summary>
    /// Every member is static and keeps no state of its own beyond WorkerExtensionLock; lists and
    /// settings are read from and written to WorkerSettings.Instance.
    /// </summary>
    public static class Helper
    {
        //Held by each caller of OnlineClientWorkerExt from its start until its answer file is read and deleted
        internal static readonly object WorkerExtensionLock = new object();

        public static string GetConfigFolderPath()
        {
            // Starts empty so that a failure inside GetKioskFolderPath makes the method return an
            // empty string rather than a partial path.
            string configFolder = string.Empty;
            try
            {
                string kioskFolderPath = OnlineClientHelper.GetKioskFolderPath();
                // The config folder sits two levels below the kiosk folder, at WatchdogRootFolder
                // and then WatchdogConfigFolder; the answer files read later in this class are all
                // placed here.
                configFolder = Path.Combine(kioskFolderPath, Constants.WatchdogRootFolder, Constants.WatchdogConfigFolder);
                // The folder is created on demand, so callers can combine a file name onto the
                // result without checking it. If CreateDirectory throws, the combined path is
                // still returned even though the folder may not exist.
                if (!Directory.Exists(configFolder))
                {
                    Directory.CreateDirectory(configFolder);
                }
            }
            catch (Exception ex)
            {
                WorkerLogger.LogException(ex);
            }
            return configFolder;
        }

        //METHODS - START
        public static string GetPublisherName(string exePath)
        {
            // Stays empty when the path fails any check or reading version info throws, so callers
            // cannot tell a missing file from a file with no publisher.
            string exePublisher = string.Empty;
            try
            {
                // The extension test is a case-sensitive substring match anywhere in the path, not
                // only at its end. The file must also exist, because GetVersionInfo throws on a
                // missing file.
                if (!string.IsNullOrWhiteSpace(exePath) && exePath.Contains(Constants.ExeFileExtension) && File.Exists(exePath))
                {
                    FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(exePath);
                    // CompanyName comes from the file's version resource and can itself be null
                    // when the resource has no company field.
                    exePublisher = myFileVersionInfo.CompanyName;
                }
            }
            catch (Exception ex)
            {
                WorkerLogger.LogException(ex);
            }
            return exePublisher;
        }

        public static void DeleteFile(string filePath)
        {
            try
            {
                // Blank paths and files that are already gone are skipped quietly; any other
                // failure, such as a locked file, is logged and swallowed so callers carry on.
                if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception e)
            {
                WorkerLogger.LogException(e, "Exception occurred on file deletion");
            }
        }

        /// <summary>
        /// Returns each running process that WMI reports with a readable executable path that still
        /// exists on disk, as Win32App objects carrying only AppName and ExePath.
        /// </summary>
        public static List<Win32App> GetRunningProcessesApp()
        {
            List<Win32App> liveRunningApp = new List<Win32App>();
            try
            {
                // Only two columns are requested, which keeps the WMI query light; ExecutablePath
                // comes back null for processes the caller cannot inspect.
                string query = "SELECT Name, ExecutablePath FROM Win32_Process";
                using (var searcher = new ManagementObjectSearcher(query))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject mo in results)
                    {
                        string exeName = string.Empty;
                        if (mo["Name"] != null)
                        {
                            exeName = mo["Name"].ToString();
                        }
                        string exePath = string.Empty;
                        if (mo["ExecutablePath"] != null)
                        {
                            exePath = mo["ExecutablePath"].ToString();
                        }
                        // Processes with no path, or whose image file no longer exists, are left
                        // out. The result can therefore be shorter than the real process list, and
                        // empty when the query fails.
                        if (!string.IsNullOrWhiteSpace(exePath) && File.Exists(exePath))
                        {
                            Win32App win32App = new Win32App();
                            win32App.AppName = exeName;
                            win32App.ExePath = exePath;
                            liveRunningApp.Add(win32App);
                        }
                        // Each ManagementObject is disposed right after use instead of waiting for
                        // the collection to be disposed.
                        mo?.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                WorkerLogger.LogException(ex);
            }
            return liveRunningApp;
        }

        /// <summary>
        /// Same WMI walk and filtering as GetRunningProcessesApp, but the result is a list of
        /// (name, path) tuples instead of Win32App objects.
        /// </summary>
        public static List<Tuple<string, string>> GetRunningProcesses()
        {
            List<Tuple<string, string>> liveRunningApp = new List<Tuple<string, string>>();
            try
            {
                string query = "SELECT Name, ExecutablePath FROM Win32_Process";
                using (var searcher = new ManagementObjectSearcher(query))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject mo in results)
                    {
                        string exeName = string.Empty;
                        if (mo["Name"] != null)
                        {
                            exeName = mo["Name"].ToString();
                        }
                        string exePath = string.Empty;
                        if (mo["ExecutablePath"] != null)
                        {
                            exePath = mo["ExecutablePath"].ToString();
                        }
                        if (!string.IsNullOrWhiteSpace(exePath) && File.Exists(exePath))
                        {
                            liveRunningApp.Add(Tuple.Create(exeName, exePath));
                        }
                        mo?.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                WorkerLogger.LogException(ex);
            }
            return liveRunningApp;
        }

        /// <summary>
        /// Builds one flat allow list in a fixed order: ixvator, system, dashboard, JSON config and
        /// unknown entries, then the explorer and winget extras. Duplicates across sources are
        /// kept.
        /// </summary>
        public static List<Win32App> GetAllowedApps()
        {
            List<Win32App> allowedApps = new List<Win32App>();
            try
            {
                // A null whitelist gives an empty list. An exception partway through returns
                // whatever entries were added before it.
                Whitelist whitelist = WorkerSettings.Instance.Whitelist;
                if (whitelist != null)
                {
                    //IxvaTorApps
                    List<Win32App> whitelistIxvatorApps = whitelist.IxvatorApps;
                    if (whitelistIxvatorApps != null && whitelistIxvatorApps.Count > 0)
                    {
                        foreach (Win32App win32App in whitelistIxvatorApps)
                        {
                            allowedApps.Add(win32App);
                        }
                    }

                    //SystemApps
                    List<Win32App> whitelistSystemApps = whitelist.SystemApps;
                    if (whitelistSystemApps != null && whitelistSystemApps.Count > 0)
                    {
                        foreach (Win32App win32App in whitelistSystemApps)
                        {
                            allowedApps.Add(win32App);
                        }
                    }

                    //UserAllowedAppsFromDashboard
                    List<Win32App> whitelistUserAllowedAppsFromDashboard = whitelist.UserAllowedAppsFromDashboard;
                    if (whitelistUserAllowedAppsFromDashboard != null && whitelistUserAllowedAppsFromDashboard.Count > 0)
                    {
                        foreach (Win32App win32App in whitelistUserAllowedAppsFromDashboard)
                        {
                            allowedApps.Add(win32App);
                        }
                    }

                    //UserAllowedAppsFromJsonConfig
                    List<Win32App> whitelistUserAllowedAppsFromJsonConfig = whitelist.UserAllowedAppsFromJsonConfig;
                    if (whitelistUserAllowedAppsFromJsonConfig != null && whitelistUserAllowedAppsFromJsonConfig.Count > 0)
                    {
                        foreach (Win32App win32App in whitelistUserAllowedAppsFromJsonConfig)
                        {
                            allowedApps.Add(win32App);
                        }
                    }

                    //UnknownApps
                    List<Win32App> whitelistUnknownApps = whitelist.UnknownApps;
                    if (whitelistUnknownApps != null && whitelistUnknownApps.Count > 0)
                    {
                        foreach (Win32App win32App in whitelistUnknownApps)
                        {
                            allowedApps.Add(win32App);
                        }
                    }

                    //Shell (only if intentional exit was performed)
                    if (CheckIfShellHasIntentionalExit())
                    {
                        Win32App win32App = new Win32App();
                        win32App.AppName = Constants.ExplorerExeName;
                        win32App.IsSystemApp = true;
                        allowedApps.Add(win32App);
                    }

                    //Winget.exe, if Third party app update is enabled from dashboard
                    SettingsResponse settings = SettingsHelper.GetSettingsFromLocalStorageEx();
                    if (settings.ThirdPartyAppUpdateSetting.Enabled)
                    {
                        Win32App win32App = new Win32App();
                        win32App.AppName = "Winget.exe";
                        win32App.IsSystemApp = true;
                        allowedApps.Add(win32App);
                    }
                }
            }
            catch (Exception e)
            {
                WorkerLogger.LogException(e);
            }
            return allowedApps;
        }

        /// <summary>
        /// Mirrors GetAllowedApps for the blacklist, in the same source order. It has no explorer
        /// or winget extras, and duplicates are kept.
        /// </summary>
        public static List<Win32App> GetBlockedApps()
        {
            List<Win32App> blockedApps = new List<Win32App>();
            try
            {
                Blacklist blackList = WorkerSettings.Instance.Blacklist;
                if (blackList != null)
                {
                    //IxvaTorApps
                    List<Win32App> blockedIxvatorApps = blackList.IxvatorApps;
                    if (blockedIxvatorApps != null && blockedIxvatorApps.Count > 0)
                    {
                        foreach (Win32App win32App in blockedIxvatorApps)
                        {
                            blockedApps.Add(win32App);
                        }
                    }

                    //SystemApps
                    List<Win32App> blockedSystemApps = blackList.SystemApps;
                    if (blockedSystemApps != null && blockedSystemApps.Count > 0)
                    {
                        foreach (Win32App win32App in blockedSystemApps)
                        {
                            blockedApps.Add(win32App);
                        }
                    }

                    //UserBlockedAppsFromDashboard
                    List<Win32App> blockedUserBlockedAppsFromDashboard = blackList.UserBlockedAppsFromDashboard;
                    if (blockedUserBlockedAppsFromDashboard != null && blockedUserBlockedAppsFromDashboard.Count > 0)
                    {
                        foreach (Win32App win32App in blockedUserBlockedAppsFromDashboard)
                        {
                            blockedApps.Add(win32App);
                        }
                    }

                    //UserBlockedAppsFromJsonConfig
                    List<Win32App> blockedUserBlockedAppsFromJsonConfig = blackList.UserBlockedAppsFromJsonConfig;
                    if (blockedUserBlockedAppsFromJsonConfig != null && blockedUserBlockedAppsFromJsonConfig.Count > 0)
                    {
                        foreach (Win32App win32App in blockedUserBlockedAppsFromJsonConfig)
                        {
                            blockedApps.Add(win32App);
                        }
                    }

                    //UnknownApps
                    List<Win32App> blockedUnknownApps = blackList.UnknownApps;
                    if (blockedUnknownApps != null && blockedUnknownApps.Count > 0)
                    {
                        foreach (Win32App win32App in blockedUnknownApps)
                        {
                            blockedApps.Add(win32App);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WorkerLogger.LogException(ex);
            }
            return blockedApps;
        }

        /// <summary>
        /// Returns the full allow list together with the block list minus every entry that also
        /// appears in the allow list, so an allowed entry always overrides a blocked one.
        /// </summary>
        public static (List<Win32App>, List<Win32App>) GetConsolidatedApps()
        {
            List<Win32App> allowedApps = new List<Win32App>();
            List<Win32App> blockedUniqueApps = new List<Win32App>();
            List<Win32App> blockedApps = new List<Win32App>();
            try
            {
                // Both lists are fetched fresh from WorkerSettings on each call. Neither helper
                // returns null, so the null checks below only guard the logging.
                allowedApps = GetAllowedApps();
                blockedApps = GetBlockedApps();
                if (allowedApps != null)
                {
                    WorkerLogger.LogInfo($"Whitelist Apps count = {allowedApps.Count}");
                }
                if (blockedApps != null)
                {
                    WorkerLogger.LogInfo($"Blacklist Apps count = {blockedApps.Count}");
                }
                int blockApps = 0;
                // Nested scan, costing blocked count times allowed count comparisons. For example,
                // 40 blocked and 200 allowed entries take up to 8000 comparisons.
                foreach (Win32App app1 in blockedApps)
                {
                    bool found = false;
                    foreach (Win32App app2 in allowedApps)
                    {
                        // A match on any one of four fields counts: ExePath, ExeName, AppName or
                        // ExeNameWithoutExtension, each compared ignoring case and only when both
                        // sides are non-blank. For example, a blocked ExeNameWithoutExtension
                        // "notepad" matches an allowed entry whose ExeNameWithoutExtension is
                        // "Notepad", even if its other fields differ.
                        if ((!string.IsNullOrWhiteSpace(app2.ExePath) && !string.IsNullOrWhiteSpace(app1.ExePath) && app2.ExePath.Equals(app1.ExePath, StringComparison.CurrentCultureIgnoreCase)) || (!string.IsNullOrWhiteSpace(app2.ExeName) && !string.IsNullOrWhiteSpace(app1.ExeName) && app2.ExeName.Equals(app1.ExeName, StringComparison.CurrentCultureIgnoreCase)) || (!string.IsNullOrWhiteSpace(app2.AppName) && !string.IsNullOrWhiteSpace(app1.AppName) && app2.AppName.Equals(app1.AppName, StringComparison.CurrentCultureIgnoreCase)) || (!string.IsNullOrWhiteSpace(app2.ExeNameWithoutExtension) && !string.IsNullOrWhiteSpace(app1.ExeNameWithoutExtension) && app2.ExeNameWithoutExtension.Equals(app1.ExeNameWithoutExtension, StringComparison.CurrentCultureIgnoreCase)))
                        {
                            found = true;
                            // Counts the blocked entries removed because of an allowed match; this
                            // number is only logged.
                            blockApps++;
                            break;
                        }
                    }
                    if (!found)
                    {
                        blockedUniqueApps.Add(app1);
                    }
                }
                WorkerLogger.LogInfo($"Common Apps count = {blockApps}");
            }
            catch (Exception e)
            {
                WorkerLogger.LogException(e);
            }
            // If an exception occurs, the allow list may already be filled while the filtered
            // block list is partial or empty.
            return (allowedApps, blockedUniqueApps);
        }

        /// <summary>
        /// Keys are process names in the form GetProcessesByName expects. Values are only passed
        /// through for logging. Nothing is killed while any of the five marker files exists in the
        /// watchdog folder.
        /// </summary>
        public static void KillProcess(Dictionary<string, string> processes)
        {
            try
            {
                string ServiceUpgradeFilePath = Path.Combine(OnlineClientHelper.GetKioskWatchdogFolder(), "ServiceUpgradeStart.txt");
                string ScheduleUpgradeFilePath = Path.Combine(OnlineClientHelper.GetKioskWatchdogFolder(), "ScheduleUpgradeStart.txt");
                string wingetAppInstallFilePath = Path.Combine(OnlineClientHelper.GetKioskWatchdogFolder(), "WingetAppInstallStart.txt");
                string wingetAppUninstallFilePath = Path.Combine(OnlineClientHelper.GetKioskWatchdogFolder(), "WingetAppUninstallStart.txt");
                string wingetAppAutoUpdateFilePath = Path.Combine(OnlineClientHelper.GetKioskWatchdogFolder(), "WingetAppAutoUpdateStart.txt");
                // Any one marker file, whether for a service upgrade, a scheduled upgrade, or a
                // winget install, uninstall or auto-update, suspends the whole kill pass, so
                // processes started by those operations are not ended mid-run.
                if (!DirectoryHelper.CheckIfFileExists(ServiceUpgradeFilePath) && !DirectoryHelper.CheckIfFileExists(ScheduleUpgradeFilePath) && !DirectoryHelper.CheckIfFileExists(wingetAppInstallFilePath) && !DirectoryHelper.CheckIfFileExists(wingetAppUninstallFilePath) && !DirectoryHelper.CheckIfFileExists(wingetAppAutoUpdateFilePath))
                {
                    foreach (KeyValuePair<string, string> entry in processes)
                    {
                        WorkerLogger.LogInfo($"Kill process (if running) = '{entry.Key}'");
                        // The boolean result is ignored, so a failure on one entry does not stop
                        // the loop from moving on to the next entry.
                        KillProcess(entry.Key, entry.Value);
                    }
                }
            }
            catch (Exception e)
            {
                WorkerLogger.LogException(e, "Failed to kill process");
            }
        }

        /// <summary>
        /// Checks only whether some process currently holds the same id, so a new process that
        /// reuses the id also counts as running.
        /// </summary>
        public static bool IsProcessRunning(Process process)
        {
            if (process == null)
            {
                return false;
            }

            try
            {
                // GetProcessById throws ArgumentException when no process has that id, and that
                // exception is the not-running signal below.
                Process.GetProcessById(process.Id);
            }
            catch (ArgumentException)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The name must be given without its extension; GetProcessesByName matches the process
        /// name, for example "notepad", not "notepad.exe".
        /// </summary>
        public static bool IsProcessRunning(string exeNameWithoutExtension)
        {
            bool isRunning = false;
            try
            {
                Process[] processes = Process.GetProcessesByName(exeNameWithoutExtension);
                if (processes.Length > 0)
                {
                    isRunning = true;
                }
            }
            catch (Exception ex)
            {
                WorkerLogger.LogException(ex);
            }
            return isRunning;
        }

        /// <summary>
        /// Ends every process with this name outside session 0. It returns true when nothing
        /// matched or all were killed, and false on a blank name, a failed kill or any other
        /// exception.
        /// </summary>
        public static bool KillProcess(string processName, string processPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(processName))
                {
                    WorkerLogger.LogInfo("KillProcess Error - process name is either NULL or Empty");
                    return false;
                }
                Process[] processes = Process.GetProcessesByName(processName);
                if (processes != null && processes.Length > 0)
                {
                    string processNameToCheck = string.Empty;
                    foreach (Process p in processes)
                    {
                        processNameToCheck = p?.ProcessName;

                        //Special case - check if SessionId is 0 for system processes, we shouldn't touch it
                        if (p != null && p.SessionId == 0)
                        {
                            WorkerLogger.LogInfo($"===>SessionId:{p?.SessionId}, skipping");
                        }
                        else
                        {
                            try
                            {
                                WorkerLogger.LogInfo("Kill process: " + processNameToCheck + ", process path: " + processPath);
                                p.Kill();
                                WorkerLogger.LogInfo("Killed process: " + processNameToCheck);
                            }
                            catch (Exception innerEx)
                            {
                                WorkerLogger.LogInfo("Exception while killing process: " + processNameToCheck);
                                WorkerLogger.LogException(innerEx);
                                // The first kill that throws ends the method at once, so any later
                                // processes with the same name are left running.
                                return false;
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                WorkerLogger.LogException(ex);
            }
            return false;
        }

        /// <summary>
        /// Starts the file through SystemProcessHelper.CreateProcessAsUser with only the file name
        /// and arguments. Success means a Process object came back; the method does not wait for
        /// it.
        /// </summary>
        public static bool StartProcessInternal(string filename, string args = "", string verb = "", bool maximizeWindow = false, string workingDirectory = "")
        {
            try
            {
                WorkerLogger.LogInfo($"filename = {filename}, args = {args}");

                Process process = SystemProcessHelper.CreateProcessAsUser(filename, args, null, true);

                if (process == null)
                {
                    WorkerLogger.LogInfo("Failed to create process as user");
                    return false;
                }

                WorkerLogger.LogInfo("Created process as user");
                return true;
            }
            catch (Exception e)
            {
                WorkerLogger.LogError("Unable to start internal process");
                WorkerLogger.LogException(e);
                return false;
            }
        }

        //This can be called only when device level exe's installation is completed
        public static bool CreateJobToRunProcess(string filename, string args = "")
        {
            try
            {
                WorkerLogger.LogInfo($"filename = {filename}, args = {args}");

                // The ExeItem gets the bare file name as its name and the full path as its
                // location, for example "tool.exe" and "C:\\Apps\\tool.exe".
                string name = Path.GetFileName(filename);

                ExeItem exeItem = new ExeItem(name, filename, false, args);
                CustomJobHelper.CreateJobToInstallDeviceLevelExeInForeground(exeItem);

                return true;
            }
            catch (Exception e)
            {
                WorkerLogger.LogError("Unable to create job to start process");
                WorkerLogger.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// Splits a command line held in fileName into the executable part and the trailing
        /// arguments, rewriting both ref values. Arguments are overwritten only when a split
        /// happens.
        /// </summary>
        public static void CheckSplitFileName(ref string fileName, ref string arguments)
        {
            if (!string.IsNullOrEmpty(fileName) && fileName.Contains(Constants.ExeFileExtension))
            {
                int lengthToAdd = 1;
                // A quoted path is tried first, so the closing quote stays with the file name. For
                // "\"C:\\app.exe\" /s", the index is 7 and 5 characters are added: fileName
                // becomes "\"C:\\app.exe\"" and arguments becomes "/s".
                int index = fileName.IndexOf(".exe\"");
                if (index == -1)
                {
                    // Fallback for an unquoted path: the first occurrence of the extension
                    // constant, with 4 characters kept after the match position.
                    index = fileName.IndexOf(Constants.ExeFileExtension);
                    lengthToAdd = 4;
                }
                else
                {
                    lengthToAdd = 5;
                }
                // A match at index 0 is left unsplit. When nothing follows the extension,
                // arguments becomes an empty string.
                if (index > 0 && fileName.Length > index + 1)
                {
                    arguments = fileName.Substring(index + lengthToAdd).Trim();
                    fileName = fileName.Substring(0, index + lengthToAdd).Trim();
                }
            }
        }

        /// <summary>
        /// Builds the command-line arguments for launching an allowed app. A default URL is
        /// appended in quotes, and browsers with no explicit arguments in full-screen mode get
        /// kiosk switches.
        /// </summary>
        public static string GetAppArgumentForWin32App(AllowedApp app, string argument = "")
        {
            string appArgument = string.Empty;
            string appArgumentsToPass = argument;
            BrowserSetting browserSetting = app.BrowserSetting;
            // Without a default URL, AutoLaunchArguments is never consulted and only the argument
            // parameter can be returned.
            if (browserSetting != null && !string.IsNullOrWhiteSpace(browserSetting.DefaultUrl))
            {
                string defaultUrl = browserSetting.DefaultUrl;
                string appLocator = app.AppLocator;
                bool fullScreenMode = browserSetting.FullScreen;

                // When set, the app's own AutoLaunchArguments replace the caller's argument, and
                // in every branch below they also replace the kiosk switches.
                if (!string.IsNullOrWhiteSpace(app.AutoLaunchArguments))
                {
                    appArgumentsToPass = app.AutoLaunchArguments;
                }

                if (!string.IsNullOrWhiteSpace(defaultUrl))
                {
                    // Browser detection is a substring test on AppLocator, checked in the order
                    // Chrome, Edge, Firefox; the first match decides the form of the arguments.
                    if (appLocator.Contains(Constants.ChromeExeName))
                    {
                        if (fullScreenMode)
                        {
                            if (!string.IsNullOrWhiteSpace(appArgumentsToPass))
                            {
                                appArgument = appArgumentsToPass + " \"" + defaultUrl + "\"";
                            }
                            else
                            {
                                appArgument = "--kiosk \"" + defaultUrl + "\"";
                            }
                        }
                        else if (!string.IsNullOrWhiteSpace(appArgumentsToPass))
                        {
                            appArgument = appArgumentsToPass + " \"" + defaultUrl + "\"";
                        }
                        else
                        {
                            appArgument = "\"" + defaultUrl + "\"";
                        }
                    }
                    else if (appLocator.Contains(Constants.EdgeExeName))
                    {
                        if (fullScreenMode)
                        {
                            if (!string.IsNullOrWhiteSpace(appArgumentsToPass))
                            {
                                appArgument = appArgumentsToPass + " \"" + defaultUrl + "\"";
                            }
                            else
                            {
                                // Edge needs an extra kiosk-type switch next to --kiosk, giving
                                // --kiosk "url" --edge-kiosk-type=fullscreen.
                                appArgument = "--kiosk \"" +
                                              defaultUrl + "\" --edge-kiosk-type=fullscreen";
                            }
                        }
                        else if (!string.IsNullOrWhiteSpace(appArgumentsToPass))
                        {
                            appArgument = appArgumentsToPass + " \"" + defaultUrl + "\"";
                        }
                        else
                        {
                            appArgument = "\"" + defaultUrl + "\"";
                        }
                    }
                    else if (appLocator.Contains(Constants.FirefoxExeName))
                    {
                        if (fullScreenMode)
                        {
                            if (!string.IsNullOrWhiteSpace(appArgumentsToPass))
                            {
                                appArgument = appArgumentsToPass + " \"" + defaultUrl + "\"";
                            }
                            else
                            {
                                appArgument = "--kiosk \"" + defaultUrl + "\"";
                            }
                        }
                        else if (!string.IsNullOrWhiteSpace(appArgumentsToPass))
                        {
                            appArgument = appArgumentsToPass + " \"" + defaultUrl + "\"";
                        }
                        else
                        {
                            appArgument = "\"" + defaultUrl + "\"";
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(appArgumentsToPass))
                    {
                        appArgument = appArgumentsToPass + " \"" + defaultUrl + "\"";
                    }
                    else
                    {
                        appArgument = "\"" + defaultUrl + "\"";
                    }
                }
                else if (!string.IsNullOrWhiteSpace(appArgumentsToPass))
                {
                    appArgument = appArgumentsToPass;
                }
            }
            else if (!string.IsNullOrWhiteSpace(appArgumentsToPass))
            {
                appArgument = appArgumentsToPass;
            }
            return appArgument;
        }

        /// <summary>
        /// Returns the owner of the first explorer or OnlineClientShell process whose owner has a
        /// non-blank user name, or empty when none is found or WMI fails.
        /// </summary>
        public static string GetCurrentUser()
        {
            string username = string.Empty;
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Process"))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject mo in results)
                    {
                        if (mo["ExecutablePath"] != null)
                        {
                            // Only the file name part of the path is compared, after lowering its
                            // case, so the folder the process runs from does not matter.
                            if (System.IO.Path.GetFileName(mo["ExecutablePath"].ToString()).ToLower() == Constants.ExplorerExeName
                                || System.IO.Path.GetFileName(mo["ExecutablePath"].ToString()).ToLower() == "onlineclientshell.exe")
                            {
                                // Win32_Process.GetOwner writes the user name into the first slot
                                // and the domain into the second; only the user name is kept.
                                String[] argList = new String[2]; // string[] providing the user name and domain
                                                                  // output
                                mo.InvokeMethod("GetOwner", argList);
                                if (!string.IsNullOrWhiteSpace(argList[0]))
                                {
                                    username = argList[0];
                                    mo?.Dispose();
                                    // The first matching owner wins. Processes with a null
                                    // ExecutablePath are never disposed in this loop.
                                    break;
                                }
                            }
                            mo?.Dispose();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WorkerLogger.LogException(ex);
            }
            return username;
        }

        //NOTE:
        //As working directly with OnlineClientWorker can lead to lot of trouble as it has reference to CymeNex.Common
        //We can't simply delete CymeNex.Common and modify bin folder
        //Having dll reference issues
        //Hence, using command line to do some tasks.
        public static string GetCurrentUserEx(int maxTimeoutInMins = 1)
        {
            string result = string.Empty;
            // Held until the finally block, so no other answer-file reader can start the extension
            // or delete a file while this one is waiting.
            Monitor.Enter(WorkerExtensionLock);
            try
            {
                string configDir = GetConfigFolderPath();
                string resultFile = Path.Combine(configDir, Constants.User_File_Name);
                Process process = OnlineClientHelper.StartOnlineClientWorkerExtension(Constants.User_File_Name_Arg);
                if (process != null)
                {
                    DateTime startTime = DateTime.Now;
                    // Polls every 200 ms. With the default of 1 minute, that is about 300 polls
                    // before the extension is killed.
                    while (IsProcessRunning(process))
                    {
                        DateTime currentTime = DateTime.Now;
                        TimeSpan duration = currentTime - startTime;
                        try
                        {
                            // A failed kill is only logged, and the loop then keeps polling until
                            // the process exits.
                            if (duration.TotalMinutes > maxTimeoutInMins)
                            {
                                WorkerLogger.LogInfo("GetCurrentUserEx: Process timeout");
                                process.Kill();
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            WorkerLogger.LogException(ex);
                        }
                        WorkerLogger.LogInfo("GetCurrentUserEx: Waiting for OnlineClientWorkerExtension to finish running");
                        Task.Delay(200).Wait();
                    }

                    // The file is read even after a timeout, in case the extension wrote it before
                    // being killed. It is always deleted after reading, so a stale answer never
                    // reaches the next call.
                    if (File.Exists(resultFile))
                    {
                        string fileContent = File.ReadAllText(resultFile);
                        if (!string.IsNullOrWhiteSpace(fileContent))
                        {
                            result = fileContent;
                            WorkerLogger.LogInfo($"Username retrieved from OnlineClientWorkerExt = '{result}'");
                        }
                        else
                        {
                            WorkerLogger.LogError("Error - cannot get user name from OnlineClientWorkerExtension");
                        }
                        DeleteFile(resultFile);
                    }
                }
            }
            catch (Exception e)
            {
                WorkerLogger.LogException(e);
            }
            finally
            {
                Monitor.Exit(WorkerExtensionLock);
            }
            return result;
        }

        //NOTE:
        //As working directly with OnlineClientWorker can lead to lot of trouble as it has reference to CymeNex.Common
        //We can't simply delete CymeNex.Common and modify bin folder
        //Having dll reference issues
        //Hence, using command line to do some tasks.
        public static (string appDataFolder, string localAppDataFolder, string tempFolder) GetUserRelatedEnvironmentVariables(int maxTimeoutInMins = 1)
        {
            string appDataFolder = string.Empty;
            string localAppDataFolder = string.Empty;
            string tempFolder = string.Empty;
            Monitor.Enter(WorkerExtensionLock);
            try
            {
                string configFolder = GetConfigFolderPath();
                string resultFile = Path.Combine(configFolder, Constants.Env_Variable_File_Name);
                Process process = OnlineClientHelper.StartOnlineClientWorkerExtension(Constants.Env_Variable_File_Name_Arg);
                if (process != null)
                {
                    DateTime startTime = DateTime.Now;
                    while (IsProcessRunning(process))
                    {
                        DateTime currentTime = DateTime.Now;
                        TimeSpan duration = currentTime - startTime;
                        try
                        {
                            if (duration.TotalMinutes > maxTimeoutInMins)
                            {
                                WorkerLogger.LogInfo("GetUserRelatedEnvironmentVariables: Process timeout");
                                process.Kill();
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            WorkerLogger.LogException(ex);
                        }
                        WorkerLogger.LogInfo("GetUserRelatedEnvironmentVariables: Waiting for OnlineClientWorkerExtension to finish running");
                        Task.Delay(200).Wait();
                    }

                    if (File.Exists(resultFile))
                    {
                        // Each line is tested against the three variable names in a fixed order; a
                        // later matching line overwrites an earlier value.
                        string[] lines = File.ReadAllLines(resultFile);
                        foreach (string line in lines)
                        {
                            if (line.Contains(Constants.AppDataVariable))
                            {
                                // Removes the variable name plus one separator character. A line
                                // of the form <variable><separator><path> therefore yields just
                                // the path, assuming the name starts the line.
                                appDataFolder = line.Remove(0, Constants.AppDataVariable.Length + 1);
                            }
                            else if (line.Contains(Constants.LocalAppDataVariable))
                            {
                                localAppDataFolder = line.Remove(0, Constants.LocalAppDataVariable.Length + 1);
                            }
                            else if (line.Contains(Constants.TempVariable))
                            {
                                tempFolder = line.Remove(0, Constants.TempVariable.Length + 1);
                            }
                        }
                        DeleteFile(resultFile);
                    }
                }
            }
            catch (Exception e)
            {
                WorkerLogger.LogException(e);
            }
            finally
            {
                Monitor.Exit(WorkerExtensionLock);
            }
            return (appDataFolder, localAppDataFolder, tempFolder);
        }

        //NOTE:
        //As working directly with OnlineClientWorker can lead to lot of trouble as it has reference to CymeNex.Common
        //We can't simply delete CymeNex.Common and modify bin folder
        //Having dll reference issues
        //Hence, using command line to do some tasks.
        public static void SignOutUser()
        {
            try
            {
                WorkerLogger.LogInfo("Sign Out Logon user");
                Process process = OnlineClientHelper.StartOnlineClientWorkerExtension(Constants.Sign_Out_User_Arg);
                if (process != null)
                {
                    while (IsProcessRunning(process))
                    {
                        WorkerLogger.LogInfo("SignOutUser: Waiting for OnlineClientWorkerExtension to finish running");
                        Task.Delay(200).Wait();
                    }
                    WorkerLogger.LogInfo("Successfully invoked OnlineClientWorkerExtension");
                }
            }
            catch (Exception e)
            {
                WorkerLogger.LogException(e);
            }
        }

        /// <summary>
        /// Replaces the whitelist's ixvator list with entries matched by ExeName, built from
        /// Constants.WhitelistSFAppsExe, and stamps the update time.
        /// </summary>
        static void SetDefaultWhitelistIxvatorApps()
        {
            try
            {
                List<Win32App> ixvatorApps = new List<Win32App>();
                foreach (string exeName in Constants.WhitelistSFAppsExe)
                {
                    Win32App win32App = new Win32App();
                    win32App.ExeName = exeName;
                    win32App.IsIxvatorApp = true;
                    ixvatorApps.Add(win32App);
                }
                // The whole list is replaced, not merged. A null Whitelist throws here, and the
                // exception is only logged.
                WorkerSettings.Instance.Whitelist.IxvatorApps = ixvatorApps;
                WorkerSettings.Instance.Whitelist.IxvatorAppsLastUpdated = DateTime.Now.ToLocalTime();
            }
            catch (Exception ex)
            {
                WorkerLogger.LogException(ex, "Exception occurred at Whitelist: SetDefaultIxvatorApps");
            }
        }

        /// <summary>
        /// The system allow list holds three kinds of entries: by ExeName, by AppName, and by
        /// ExeFolder for whole folders.
        /// </summary>
        static void SetDefaultWhitelistSystemApps()
        {
            try
            {
                List<Win32App> systemApps = new List<Win32App>();
                foreach (string exeName in Constants.WhitelistSysAppsExe)
                {
                    Win32App win32App = new Win32App();
                    win32App.ExeName = exeName;
                    win32App.IsSystemApp = true;
                    systemApps.Add(win32App);
                }
                foreach (string appName in Constants.WhitelistSysAppsName)
                {
                    Win32App win32App = new Win32App();
                    win32App.AppName = appName;
                    win32App.IsSystemApp = true;
                    systemApps.Add(win32App);
                }

                foreach (var systemPath in Constants.WhitelistSystemPath)
                {
                    var win32App = new Win32App
                    {
                        ExeFolder = systemPath.Contains("%") ? Environment.ExpandEnvironmentVariables(systemPath) : systemPath,
                        IsSystemApp = true
                    };
                    systemApps.Add(win32App);
                }
                WorkerSettings.Instance.Whitelist.SystemApps = systemApps;
                WorkerSettings.Instance.Whitelist.SystemAppsLastUpdated = DateTime.Now.ToLocalTime();
            }
            catch (Exception ex)
            {
                WorkerLogger.LogException(ex, "Exception occurred at Whitelist: SetDefaultSystemApps");
            }
        }

        /// <summary>
        /// The system block list matches by ExeNameWithoutExtension only, which is one of the four
        /// fields GetConsolidatedApps compares.
        /// </summary>
        static void SetDefaultBlacklistSystemApps()
        {
            try
            {
                List<Win32App> systemApps = new List<Win32App>();
                foreach (string exeName in Constants.BlacklistSysAppsExe)
                {
                    Win32App win32App = new Win32App();
                    win32App.ExeNameWithoutExtension = exeName;
                    win32App.IsSystemApp = true;
                    systemApps.Add(win32App);
                }
                WorkerSettings.Instance.Blacklist.SystemApps = systemApps;
                WorkerSettings.Instance.Blacklist.SystemAppsLastUpdated = DateTime.Now.ToLocalTime();
            }
            catch (Exception ex)
            {
                WorkerLogger.LogException(ex, "Exception occurred at Blacklist: SetDefaultSystemApps");
            }
        }

        /// <summary>
        /// Each step has its own try block, so a failure in one does not stop the others from
        /// running.
        /// </summary>
        public static void InitSettings()
        {
            SetDefaultWhitelistIxvatorApps();
            SetDefaultWhitelistSystemApps();
            SetDefaultBlacklistSystemApps();
        }

        /// <summary>
        /// Persists only part of the settings: the shell flag, the JSON-config allow and block
        /// lists with their timestamps, history options and user fields. Dashboard, system, ixvator
        /// and unknown lists are not written.
        /// </summary>
        public static void SaveSettings()
        {
            try
            {
                if (WorkerSettings.Instance != null)
                {
                    WorkerLogger.LogInfo("Save Settings");

                    WorkerSettingsSaver workerSettings = new WorkerSettingsSaver();
                    workerSettings.IsShellEnabled = WorkerSettings.Instance.IsShellEnabled;
                    // A null list is not copied, so the saver object keeps whatever default it was
                    // created with for that list.
                    if (WorkerSettings.Instance.Whitelist.UserAllowedAppsFromJsonConfig != null)
                    {
                        workerSettings.Whitelist.UserAllowedAppsFromJsonConfig = WorkerSettings.Instance.Whitelist.UserAllowedAppsFromJsonConfig;
                    }
                    workerSettings.Whitelist.UserAllowedAppsFromJsonConfigLastUpdated = WorkerSettings.Instance.Whitelist.UserAllowedAppsFromJsonConfigLastUpdated;
                    if (WorkerSettings.Instance.Blacklist.UserBlockedAppsFromJsonConfig != null)
                    {
                        workerSettings.Blacklist.UserBlockedAppsFromJsonConfig = WorkerSettings.Instance.Blacklist.UserBlockedAppsFromJsonConfig;
                    }
                    workerSettings.Blacklist.UserBlockedAppsFromJsonConfigLastUpdated = WorkerSettings.Instance.Blacklist.UserBlockedAppsFromJsonConfigLastUpdated;
                    workerSettings.MaintainHistory = WorkerSettings.Instance.MaintainHistory;
                    workerSettings.MaintainHistoryDays = WorkerSettings.Instance.MaintainHistoryDays;
                    workerSettings.LoggedOffUsersList = WorkerSettings.Instance.LoggedOffUsersList;
                    workerSettings.LoggedOnUser = WorkerSettings.Instance.LoggedOnUser;
                    workerSettings.LoggedOnUserWithDomain = WorkerSettings.Instance.LoggedOnUserWithDomain;
                    LocalSettingsHelper.AddUpdateSetting(Constants.Worker_Settings_Json_File_Name, workerSettings, false);
                }
            }
            catch (Exception e)
            {
                WorkerLogger.LogException(e);
            }
        }

        /// <summary>
        /// Returns the deserialized settings from the second tuple item, or null when reading
        /// throws. Callers must be ready for null.
        /// </summary>
        public static WorkerSettingsSaver LoadSettings()
        {
            WorkerSettingsSaver workerSettings = null;
            try
            {
                WorkerLogger.LogInfo("Load Settings");
                var savedSettings = LocalSettingsHelper.GetSetting<WorkerSettingsSaver>(Constants.Worker_Settings_Json_File_Name, false);
                workerSettings = savedSettings.Item2;
            }
            catch (Exception e)
            {
                WorkerLogger.LogException(e);
                workerSettings = null;
            }
            return workerSettings;
        }

        /// <summary>
        /// Asks the extension whether the shell registry value is set for the signed-in user. Only
        /// the exact, case-sensitive answer "yes" returns true.
        /// </summary>
        public static bool CheckIfShellRegistryIsSetForCurrentUser()
        {
            bool result = false;
            Monitor.Enter(WorkerExtensionLock);
            try
            {
                string configDir = GetConfigFolderPath();
                string resultFile = Path.Combine(configDir, Constants.User_Reg_File_Name);
                Process process = OnlineClientHelper.StartOnlineClientWorkerExtension(Constants.User_Reg_File_Name_Arg);
                if (process != null)
                {
                    // Unlike GetCurrentUserEx, this wait has no timeout and lasts as long as the
                    // extension keeps running.
                    while (IsProcessRunning(process))
                    {
                        WorkerLogger.LogInfo("CheckIfShellRegistryIsSetForCurrentUser: Waiting for OnlineClientWorkerExtension to finish running");
                        Task.Delay(200).Wait();
                    }

                    if (File.Exists(resultFile))
                    {
                        string fileContent = File.ReadAllText(resultFile);
                        if (!string.IsNullOrWhiteSpace(fileContent))
                        {
                            if (fileContent.Equals("yes"))
                            {
                                result = true;
                            }
                        }
                        else
                        {
                            WorkerLogger.LogError("Error - cannot get user name from OnlineClientWorkerExtension");
                        }
                        DeleteFile(resultFile);
                    }
                }
            }
            catch (Exception e)
            {
                WorkerLogger.LogException(e);
            }
            finally
            {
                Monitor.Exit(WorkerExtensionLock);
            }
            return result;
        }

        /// <summary>
        /// Reads the shell-exit flag from the config folder without launching anything. Only
        /// content exactly equal to "1" counts, and this method leaves the file in place.
        /// </summary>
        public static bool CheckIfShellHasIntentionalExit()
        {
            bool result = false;
            try
            {
                string configDir = GetConfigFolderPath();
                string resultFile = Path.Combine(configDir, Constants.ShellExitFileName);
                if (File.Exists(resultFile))
                {
                    string fileContent = File.ReadAllText(resultFile);
                    if (!string.IsNullOrWhiteSpace(fileContent))
                    {
                        if (fileContent.Equals("1"))
                        {
                            result = true;
                        }
                    }
                    else
                    {
                        WorkerLogger.LogError("Error - cannot get user name from OnlineClientWorkerExtension");
                    }
                }
            }
            catch (Exception e)
            {
                WorkerLogger.LogException(e);
            }
            return result;
        }

        /// <summary>
        /// Lost mode is on only when the indicator file holds "true" in any letter case. A missing
        /// path, missing file, empty file or any other content means off.
        /// </summary>
        public static bool CheckLostModeIsEnabledOrNot()
        {
            bool result = false;
            try
            {
                WorkerLogger.LogInfo("Check Lost Mode Is Enabled Or Not");

                WorkerLogger.LogInfo("Check lost mode status via indicator file");
                string lostModeFile = OnlineClientHelper.GetLostModeFilePath();
                if (!string.IsNullOrWhiteSpace(lostModeFile))
                {
                    if (File.Exists(lostModeFile))
                    {
                        string fileContent = File.ReadAllText(lostModeFile);
                        if (!string.IsNullOrWhiteSpace(fileContent))
                        {
                            // The whole content is compared without trimming, so "true" followed
                            // by a newline reads as disabled.
                            if (fileContent.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                            {
                                WorkerLogger.LogInfo("Lost mode is enabled");
                                result = true;
                            }
                            else
                            {
                                WorkerLogger.LogInfo("Lost mode is disabled");
                                result = false;
                            }
                        }
                        else
                        {
                            WorkerLogger.LogInfo("Lost Mode indicator file doesn't contain any content");
                        }
                    }
                    else
                    {
                        WorkerLogger.LogInfo("Lost Mode indicator file doesn't exist");
                    }
                }
                else
                {
                    WorkerLogger.LogInfo("Unable to get lost mode indicator file path");
                }
            }
            catch (Exception e)
            {
                WorkerLogger.LogError("Exception occurred");
                WorkerLogger.LogException(e);
            }
            return result;
        }

        /// <summary>
        /// Expands a path containing a known variable. Machine-wide variables use this process's
        /// environment, user-profile ones come from OnlineClientWorkerExt, and the OS drive uses
        /// SystemDrive. Blank input returns empty.
        /// </summary>
        public static string ReplaceEnvironmentVariable(string val)
        {
            string str = string.Empty;
            WorkerLogger.LogInfo("Inside ReplaceEnvironmentVariable: " + val);
            if (!string.IsNullOrWhiteSpace(val))
            {
                // Only the first matching group below is handled. For example, a value holding
                // both a Program Files variable and an AppData variable is expanded with
                // Environment.ExpandEnvironmentVariables alone.
                if (DirectoryHelper.ContainsIgnoreCase(val, Constants.ProgramFilesVariable) ||
                    DirectoryHelper.ContainsIgnoreCase(val, Constants.ProgramFilesX86Variable) ||
                    DirectoryHelper.ContainsIgnoreCase(val, Constants.CommonFilesx86Variable) ||
                    DirectoryHelper.ContainsIgnoreCase(val, Constants.CommonFilesVariable) ||
                    DirectoryHelper.ContainsIgnoreCase(val, Constants.ProgramDataVariable1) ||
                    DirectoryHelper.ContainsIgnoreCase(val, Constants.ProgramDataVariable2) ||
                    DirectoryHelper.ContainsIgnoreCase(val, Constants.WindirVariable) ||
                    DirectoryHelper.ContainsIgnoreCase(val, Constants.PublicVariable))
                {
                    str = Environment.ExpandEnvironmentVariables(val);
                }
                else if (DirectoryHelper.ContainsIgnoreCase(val, Constants.AppDataVariable))
                {
                    // Each of these branches launches the extension and waits under
                    // WorkerExtensionLock, so it can take up to the one-minute timeout. An empty
                    // folder from a failed call replaces the variable with nothing.
                    var envs = Helper.GetUserRelatedEnvironmentVariables();
                    str = val.Replace(Constants.AppDataVariable, envs.appDataFolder, StringComparison.CurrentCultureIgnoreCase);
                }
                else if (DirectoryHelper.ContainsIgnoreCase(val, Constants.LocalAppDataVariable))
                {
                    var envs = Helper.GetUserRelatedEnvironmentVariables();
                    str = val.Replace(Constants.LocalAppDataVariable, envs.localAppDataFolder, StringComparison.CurrentCultureIgnoreCase);
                }
                else if (DirectoryHelper.ContainsIgnoreCase(val, Constants.TempVariable))
                {
                    var envs = Helper.GetUserRelatedEnvironmentVariables();
                    str = val.Replace(Constants.TempVariable, envs.tempFolder, StringComparison.CurrentCultureIgnoreCase);
                }
                else if (DirectoryHelper.ContainsIgnoreCase(val, Constants.OSDriveVariable))
                {
                    var envs = Environment.GetEnvironmentVariable("SystemDrive");
                    // Replaces the drive variable with this process's SystemDrive value, for
                    // example "C:", matching the variable text in any case.
                    str = val.Replace(Constants.OSDriveVariable, envs, StringComparison.CurrentCultureIgnoreCase);
                }
                else
                {
                    str = val;
                }
            }
            return str;
        }
        //METHODS - END
    }
}
