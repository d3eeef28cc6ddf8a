/*
 * Keeps the dashboard-provided allowed apps in the WorkerSettings singleton in step with the
 * encrypted kiosk settings file. At start it watches the kiosk folder, if it exists, and loads the
 * file once if present. It then subscribes to user logon so the same load runs at each logon.
 * Created, Changed and logon events all lead to one routine. When the shell is enabled for the
 * current user, that routine reads the shell settings, turns each allowed app into a Win32App and
 * replaces the dashboard list as a whole.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using CymeNex.Common.Api.ApiResponses;
using CymeNex.Common.Helpers;

namespace OnlineClientWorker
{
    /// <summary>
    /// To watch Kiosk folder for updated kiosk_settings file.
    /// </summary>
    public class KioskFolderWatcher : BackgroundService
    {
        private readonly ILogger<KioskFolderWatcher> _logger;
        public IServiceProvider Services { get; }

        private string _folderPath = string.Empty;

        /// <summary>
        /// Static, so the watcher stays reachable and raising events after ExecuteAsync returns.
        /// </summary>
        private static FileSystemWatcher _kioskSettingsWatcher;

        public KioskFolderWatcher(ILogger<KioskFolderWatcher> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Runs synchronously and returns a completed task. The logon subscription is made even
        /// when the folder is missing; the logon handler then finds no file and does nothing.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _folderPath = OnlineClientHelper.GetKioskFolderPath();

            if (Directory.Exists(_folderPath))
            {
                WorkerLogger.LogInfo("Watch Folder");
                WatchKioskFolder();
            }
            else
            {
                WorkerLogger.LogInfo($"Directory {_folderPath} not found");
            }
            WorkerLogger.LogInfo("KioskFolderWatcher: Task completed, return.");

            //Session logon handler initialization
            SubscribeToUserLogon();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Subscribe to the user logon notification
        /// </summary>
        public void SubscribeToUserLogon()
        {
            try
            {
                WorkerLogger.LogInfo("Subscribing for user logon before monitoring processes");
                // Removing before adding leaves exactly one subscription if this is called more
                // than once; removing a handler that is not attached has no effect.
                SessionHandler.UserLogon -= SessionHandler_UserLogon;
                SessionHandler.UserLogon += SessionHandler_UserLogon;
            }
            catch (Exception ex)
            {
                WorkerLogger.LogException(ex);
            }
        }

        /// <summary>
        /// HAndler for User logon detection
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SessionHandler_UserLogon(object? sender, SessionChangeDescription e)
        {
            try
            {
                // Built from the folder path set in ExecuteAsync, which runs before the
                // subscription is made.
                var kioskFile = Path.Combine(_folderPath, Constants.Kiosk_Settings_Encrypted_File_Name); //kiosk_settings.enc
                if (File.Exists(kioskFile))
                {
                    WorkerLogger.LogInfo($"On login, reading the setting.");
                    // Not awaited: the load returns at its Task.Yield and finishes on the thread
                    // pool, catching its own errors.
                    WatchKioskSettingsFile(Constants.Kiosk_Settings_Encrypted_File_Name); //First load
                }
            }
            catch (Exception ex)
            {
                WorkerLogger.LogException(ex);
            }
        }

        public void WatchKioskFolder()
        {
            try
            {
                WorkerLogger.LogInfo($"Initialize File Watcher for {Constants.Kiosk_Settings_Encrypted_File_Name}");
                _kioskSettingsWatcher = new FileSystemWatcher();
                _kioskSettingsWatcher.Path = _folderPath;
                _kioskSettingsWatcher.Filter = Constants.Kiosk_Settings_Encrypted_File_Name;//kiosk_settings.enc
                _kioskSettingsWatcher.Created += FileSystemWatcher_Created;
                _kioskSettingsWatcher.Changed += FileSystemWatcher_Changed;
                // Events are enabled before the first load, so a write during that load still
                // raises an event.
                _kioskSettingsWatcher.EnableRaisingEvents = true;

                var kioskSettingsFilePath = Path.Combine(_folderPath, Constants.Kiosk_Settings_Encrypted_File_Name);
                if (File.Exists(kioskSettingsFilePath))
                {
                    WorkerLogger.LogInfo("First time fetch Shell settings");
                    WatchKioskSettingsFile(Constants.Kiosk_Settings_Encrypted_File_Name); //First load
                }
            }
            catch (Exception ex)
            {
                WorkerLogger.LogException(ex, "Exception occurred at WatchKioskFolder");
            }
        }

        /// <summary>
        /// Only the Changed handler uses this; each Created event triggers a load with no timestamp
        /// check.
        /// </summary>
        private DateTime lastChangedRead = DateTime.MinValue;
        private async void FileSystemWatcher_Created(object sender, FileSystemEventArgs e)
        {
            if (e.ChangeType != WatcherChangeTypes.Created)
            {
                return;
            }

            WorkerLogger.LogInfo($"FileSystemWatcher: {Constants.Kiosk_Settings_Encrypted_File_Name} is created");
            await WatchKioskSettingsFile(e.Name);
        }

        private async void FileSystemWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            if (e.ChangeType != WatcherChangeTypes.Changed)
            {
                return;
            }

            // A save that raises Changed twice with the same last write time is loaded once. The
            // stored time lets only a later write through.
            DateTime currentRead = File.GetLastWriteTime(e.FullPath);
            if (currentRead != lastChangedRead)
            {//We are checking it becuaze some tie we am getting the event twice due to having write, close event.
                WorkerLogger.LogInfo($"FileSystemWatcher: {Constants.Kiosk_Settings_Encrypted_File_Name} is changed");
                lastChangedRead = currentRead;
                await WatchKioskSettingsFile(e.Name);
            }
        }

        private async Task WatchKioskSettingsFile(string file)
        {
            // Returns control to the caller before reading settings, so watcher and logon
            // callbacks are not held up.
            await Task.Yield();
            try
            {
                var shellStatus = SettingsHandler.IsShellEnabledForCurrentUser();

                if (shellStatus == ShellStatus.ShellIsEnabledForCurrentUser)
                {
                    var shellSettings = SettingsHandler.GetShellSettings();
                    if (shellSettings != null)
                    {
                        // The whole shell settings object is stored first; the conversion below
                        // only derives the dashboard list from it.
                        WorkerSettings.Instance.ShellSettings = shellSettings;

                        List<AllowedApp>? devicesAllowedApps = shellSettings.AllowedApps;
                        // Starts empty, so settings with no allowed apps clear any dashboard apps
                        // loaded before.
                        List<Win32App> dashboardApps = new List<Win32App>();
                        if (devicesAllowedApps != null && devicesAllowedApps.Count > 0)
                        {
                            foreach (var allowedApp in devicesAllowedApps)
                            {
                                Win32App win32App = new Win32App();
                                string exePath = allowedApp.AppLocator;
                                string arguments = string.Empty;
                                // Splits the locator into an executable path and arguments; the
                                // arguments are not kept on the Win32App.
                                Helper.CheckSplitFileName(ref exePath, ref arguments);
                                exePath = Helper.ReplaceEnvironmentVariable(exePath);

                                win32App.Default = allowedApp.Default;
                                win32App.AppName = allowedApp.Name;
                                win32App.ExePath = exePath;
                                win32App.AppTitle = allowedApp.Name;
                                // Example: for "C:\Apps\tool.exe", ExeFolder is "C:\Apps", ExeName
                                // is "tool.exe" and ExeNameWithoutExtension is "tool". A blank
                                // path gives empty strings for all three.
                                win32App.ExeFolder = string.IsNullOrWhiteSpace(exePath) ? string.Empty : Path.GetDirectoryName(exePath);
                                win32App.ExeName = string.IsNullOrWhiteSpace(exePath) ? string.Empty : Path.GetFileName(exePath);
                                win32App.ExeNameWithoutExtension = string.IsNullOrWhiteSpace(exePath) ? string.Empty : Path.GetFileNameWithoutExtension(exePath);
                                win32App.IsUserAppFromDashboard = true;

                                dashboardApps.Add(win32App);

                                WorkerLogger.LogInfo("Dashboard Allowed App = " + (string.IsNullOrWhiteSpace(allowedApp.AppLocator) ? allowedApp.Name : allowedApp.AppLocator));
                            }
                        }

                        // The list is swapped for a newly built one in a single assignment. There
                        // is no lock here, unlike the JSON watcher.
                        WorkerSettings.Instance.Whitelist.UserAllowedAppsFromDashboard = dashboardApps;
                        WorkerSettings.Instance.Whitelist.UserAllowedAppsFromDashboardLastUpdated = DateTime.Now.ToLocalTime();
                        WorkerSettings.Instance.Whitelist.LastUpdated = DateTime.Now.ToLocalTime();
                        WorkerSettings.Instance.LastUpdated = DateTime.Now.ToLocalTime();
                    }
                }
                else
                {
                    WorkerLogger.LogInfo($"Shell current status = {shellStatus.ToString()}, Expected Status = ShellIsEnabledForCurrentUser");
                }
            }
            catch (Exception ex)
            {
                WorkerLogger.LogException(ex, "Exception occurred in WatchKioskSettingsFile");
            }
        }
    }
}
