/*
 * Keeps the worker's shared whitelist, blacklist and history settings in step with a JSON config
 * file placed in the config folder. At start it restores persisted user lists from saved settings.
 * Then, if the folder exists, it sets up a file watcher and does an immediate load. Created and
 * Changed events, each filtered by the file's last write time, lead into one routine. That routine
 * merges the file's entries into the WorkerSettings singleton under a semaphore and deletes the
 * file once merged. Every load and restore is skipped unless the shell is enabled for the current
 * user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace OnlineClientWorker
{
    /// <summary>
    /// To watch config folder for updated usersettings.json file
    /// </summary>
    internal class JsonConfigFolderWatcher : BackgroundService
    {
        private readonly ILogger<JsonConfigFolderWatcher> _logger;
        public IServiceProvider Services { get; }            

        /// <summary>
        /// Set only in ExecuteAsync, so WatchJsonFolder must not run before ExecuteAsync has filled
        /// it in.
        /// </summary>
        private string _folderPath = string.Empty;
        private string _jsonFilePath = string.Empty;

        /// <summary>
        /// Static, so the watcher stays reachable and keeps raising events after ExecuteAsync has
        /// returned its completed task.
        /// </summary>
        private static FileSystemWatcher _jsonConfigWatcher;
        // The Created and Changed events of one file are handled one after the other: both change the same lists
        private static readonly SemaphoreSlim _userSettingsLock = new SemaphoreSlim(1, 1);

        public JsonConfigFolderWatcher(ILogger<JsonConfigFolderWatcher> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// All work here runs synchronously and a completed task is returned; the service keeps
        /// acting only through the watcher's later events. InitializeUserApps runs first so
        /// persisted lists are in place before any JSON merge adds to or removes from them.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _folderPath = Helper.GetConfigFolderPath();
            InitializeUserApps();

            if (Directory.Exists(_folderPath))
            {
                WorkerLogger.LogInfo("Watch Folder");
                // The full path is used only for the first load; watcher events pass their own
                // path.
                _jsonFilePath = Path.Combine(_folderPath, Constants.WatchdogConfigFile);
                WatchJsonFolder();
            }
            else
            {
                WorkerLogger.LogInfo($"Directory {_folderPath} not found");
            }
            WorkerLogger.LogInfo("JsonConfigFolderWatcher: Task completed, return.");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Handlers are attached and events enabled before the first load, so a file written during
        /// that load still raises an event. The semaphore keeps that event's merge from running at
        /// the same time as the first load.
        /// </summary>
        public void WatchJsonFolder()
        {
            try
            {
                WorkerLogger.LogInfo($"Initialize File Watcher for {Constants.WatchdogConfigFile}");
                _jsonConfigWatcher = new FileSystemWatcher();
                _jsonConfigWatcher.Path = _folderPath;
                _jsonConfigWatcher.Filter = Constants.WatchdogConfigFile;
                _jsonConfigWatcher.Created += FileSystemWatcher_Created;
                _jsonConfigWatcher.Changed += FileSystemWatcher_Changed;
                _jsonConfigWatcher.EnableRaisingEvents = true;

                WorkerLogger.LogInfo("First time fetch User settings");
                // Not awaited: the call returns at its Task.Yield and the rest runs on the thread
                // pool. Errors during the load are caught inside that routine, so the catch below
                // only sees failures while setting up the watcher.
                WatchUserSettingsFile(Constants.WatchdogConfigFile, _jsonFilePath); //First load
            }
            catch (Exception ex)
            {
                WorkerLogger.LogException(ex, "Exception occurred at WatchJsonFolder");
            }
        }

        /// <summary>
        /// Separate last-seen write times per event kind. A Created and a Changed event for the
        /// same write are both processed, because each compares only against its own field.
        /// </summary>
        private DateTime lastCreatedRead = DateTime.MinValue;
        private DateTime lastChangedRead = DateTime.MinValue;
        private async void FileSystemWatcher_Created(object sender, FileSystemEventArgs e)
        {
            if(e.ChangeType != WatcherChangeTypes.Created)
            {
                return;
            }

            // One save can raise the same event twice with an equal last write time. Example: the
            // first event stores time T1 and runs the load; the second reads T1 again, fails the
            // inequality test and is dropped. A later save with time T2 passes again.
            DateTime currentRead = File.GetLastWriteTime(e.FullPath);
            if (currentRead != lastCreatedRead)
            {//We are checking it becuaze some tie we am getting the event twice due to having write, close event.
                WorkerLogger.LogInfo($"FileSystemWatcher: {Constants.WatchdogConfigFile} is created");
                lastCreatedRead = currentRead;
                await WatchUserSettingsFile(e.Name, e.FullPath);
            }
        }

        private async void FileSystemWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            if (e.ChangeType != WatcherChangeTypes.Changed)
            {
                return;
            }

            DateTime currentRead = File.GetLastWriteTime(e.FullPath);
            if (currentRead != lastChangedRead)
            {//We are checking it becuaze some tie we am getting the event twice due to having write, close event.
                WorkerLogger.LogInfo($"FileSystemWatcher: {Constants.WatchdogConfigFile} is changed");
                lastChangedRead = currentRead;
                await WatchUserSettingsFile(e.Name, e.FullPath);
            }
        }

        private async Task WatchUserSettingsFile(string filename, string filePath)
        {
            // Gives control back to the caller before any file work, so the watcher callback and
            // WatchJsonFolder are not held up by the load.
            await Task.Yield();
            // Only one load runs at a time. The finally block releases the semaphore on every
            // path, including the early return after the file is deleted.
            await _userSettingsLock.WaitAsync();
            try
            {
                // When the shell is not enabled for the current user, nothing is read or changed
                // and the file stays in the folder.
                var shellStatus = SettingsHandler.IsShellEnabledForCurrentUser();
                if (shellStatus == ShellStatus.ShellIsEnabledForCurrentUser)
                {                    
                    // The file may already be gone, for example deleted by an earlier run; then
                    // nothing happens and nothing is logged.
                    if (File.Exists(filePath))
                    {
                        // A null result logs an error and leaves the file in place, so the next
                        // write event can retry.
                        var workerSettings = SettingsHandler.GetWorkerSettings(filePath);

                        if(workerSettings != null)
                        {
                            Whitelist whitelist = workerSettings.Whitelist;
                            Blacklist blacklist = workerSettings.Blacklist;

                            //MaintainHistoryFlag, MaintainHistoryDays, whitelist, blacklist
                            WorkerSettings.Instance.MaintainHistory = workerSettings.MaintainHistory;
                            // MaintainHistory is always copied, but a day count of zero or less
                            // keeps the current value.
                            if (workerSettings.MaintainHistoryDays > 0)
                            {
                                WorkerSettings.Instance.MaintainHistoryDays = workerSettings.MaintainHistoryDays;
                            }

                            if (whitelist != null)
                            {
                                List<Win32App>? usersAllowedApps = whitelist.UserAllowedAppsFromJsonConfig;
                                if (usersAllowedApps != null && usersAllowedApps.Count > 0)
                                {
                                    // Additions are collected here and appended only after the
                                    // loop. Each search therefore covers the list as it stood
                                    // before this file's additions, so two entries with the same
                                    // path in one file are both added.
                                    List<Win32App> allowedTempApps = new List<Win32App>();

                                    foreach (Win32App newUserApp in usersAllowedApps)
                                    {
                                        // Holds a reference to the live list, not a copy, and is
                                        // re-read for each entry. A removal made for one entry is
                                        // therefore seen by the next entry's search.
                                        List<Win32App> currentWhiteUserApps = new List<Win32App>();
                                        if (WorkerSettings.Instance.Whitelist != null && WorkerSettings.Instance.Whitelist.UserAllowedAppsFromJsonConfig != null)
                                        {
                                            currentWhiteUserApps = WorkerSettings.Instance.Whitelist.UserAllowedAppsFromJsonConfig;
                                        }

                                        int appIndex = -1;
                                        for (int i = 0; i < currentWhiteUserApps.Count; i++)
                                        {
                                            Win32App oldUserApp = currentWhiteUserApps[i];

                                            // Entries with a blank ExePath never match. Without
                                            // the remove flag they are always added; with it they
                                            // remove nothing.
                                            if (!string.IsNullOrWhiteSpace(oldUserApp.ExePath) && !string.IsNullOrWhiteSpace(newUserApp.ExePath))
                                            {//If both strings are non Null and nonEmpty then comapre
                                                // The first match wins. Example: an existing
                                                // "C:\Apps\Tool.exe" matches a new "
                                                // c:\apps\TOOL.EXE ", because both are trimmed and
                                                // compared ignoring case under the current culture.
                                                if(oldUserApp.ExePath.Trim().Equals(newUserApp.ExePath.Trim(), StringComparison.CurrentCultureIgnoreCase))
                                                {//If found match , then just break
                                                    appIndex = i;
                                                    break;
                                                }                                                
                                            }
                                        }

                                        // Example: the list holds [C:\A\a.exe] and the file holds
                                        // [a.exe at C:\A with the remove flag, C:\B\b.exe]. The
                                        // first entry removes index 0, the second finds no match
                                        // and is queued, so the list ends as [C:\B\b.exe].
                                        if (newUserApp.RemoveFromListIfPresent)
                                        { //if json setting has flag to remove from old list and if it exist in Allow Old apps collection, then remove it 
                                            if(appIndex > -1)
                                            {
                                                WorkerLogger.LogInfo($"app is marked to be removed from existing whitelist so lets remove it");
                                                // Reached only after a match was found, so the list
                                                // is known to be non-null here.
                                                WorkerSettings.Instance.Whitelist.UserAllowedAppsFromJsonConfig.RemoveAt(appIndex);
                                            }
                                        }
                                        else // if new config does not carry the flag
                                        {
                                            if (appIndex == -1)
                                            { //This app is not found in old list , so add it to allow list
                                                allowedTempApps.Add(newUserApp);
                                            }
                                        }
                                    }

                                    // The list is created only when something will be appended to
                                    // it.
                                    if(allowedTempApps.Count > 0 && WorkerSettings.Instance.Whitelist.UserAllowedAppsFromJsonConfig == null)
                                    { //If no allowed apps in the original collection , then intialize it
                                        WorkerSettings.Instance.Whitelist.UserAllowedAppsFromJsonConfig = new List<Win32App>();
                                    }
                                    
                                    //Now add the temp App objetcs to the original Worker settings collection
                                    WorkerLogger.LogInfo($"Now add all new apps from temp collection to original allowed collection");
                                    foreach(var allowedApp in allowedTempApps)
                                    {
                                        // The flag is set on the parsed object itself, which then
                                        // becomes part of the shared list.
                                        allowedApp.IsUserAppFromJson = true;
                                        WorkerSettings.Instance.Whitelist.UserAllowedAppsFromJsonConfig.Add(allowedApp);
                                        WorkerLogger.LogInfo($"Allowed App: AppName = '{allowedApp.AppName}', ExeName = '{allowedApp.ExeName}', ExeNameWithoutExtension = '{allowedApp.ExeNameWithoutExtension}', ExePath = '{allowedApp.ExePath}', ExeFolder = '{allowedApp.ExeFolder}', AppTitle = '{allowedApp.AppTitle}', PublisherName = '{allowedApp.PublisherName}'");
                                    }

                                    // Both timestamps are updated whenever the file carried a
                                    // non-empty list, even if nothing was added or removed.
                                    WorkerSettings.Instance.Whitelist.UserAllowedAppsFromJsonConfigLastUpdated = DateTime.Now.ToLocalTime();
                                    WorkerSettings.Instance.Whitelist.LastUpdated = DateTime.Now.ToLocalTime();
                                }
                                else
                                {
                                    WorkerLogger.LogInfo("No user allowed apps found in whitelist");
                                }
                            }
                            else
                            {
                                WorkerLogger.LogInfo("workerSettings: whitelist is null");
                            }

                            if (blacklist != null)
                            {
                                List<Win32App>? usersBlockedApps = blacklist.UserBlockedAppsFromJsonConfig;
                                if (usersBlockedApps != null && usersBlockedApps.Count > 0)
                                {
                                    // Same merge as for the whitelist, applied to
                                    // UserBlockedAppsFromJsonConfig: match by trimmed,
                                    // case-insensitive ExePath, remove on the flag, otherwise
                                    // append unmatched entries after the loop.
                                    List<Win32App> blacklistTempApps = new List<Win32App>();

                                    foreach (Win32App newUserApp in usersBlockedApps)
                                    {
                                        // A reference to the live blocked list, re-read for each
                                        // entry, so earlier removals are seen.
                                        List<Win32App> currentBlacklistApps = new List<Win32App>();
                                        if (WorkerSettings.Instance.Blacklist != null && WorkerSettings.Instance.Blacklist.UserBlockedAppsFromJsonConfig != null)
                                        {
                                            currentBlacklistApps = WorkerSettings.Instance.Blacklist.UserBlockedAppsFromJsonConfig;
                                        }

                                        int appIndex = -1;
                                        for (int i = 0; i < currentBlacklistApps.Count; i++)
                                        {
                                            Win32App oldUserApp = currentBlacklistApps[i];

                                            if (!string.IsNullOrWhiteSpace(oldUserApp.ExePath) && !string.IsNullOrWhiteSpace(newUserApp.ExePath))
                                            {//If both strings are non Null and nonEmpty then comapre
                                                if (oldUserApp.ExePath.Trim().Equals(newUserApp.ExePath.Trim(), StringComparison.CurrentCultureIgnoreCase))
                                                {//If found match , then just break
                                                    appIndex = i;
                                                    break;
                                                }
                                            }
                                        }

                                        if (newUserApp.RemoveFromListIfPresent)
                                        { //if json setting has flag to remove from old list and if it exist in Block Old apps collection, then remove it 
                                            if (appIndex > -1)
                                            {
                                                WorkerLogger.LogInfo($"app is marked to be removed from existing blacklist so lets remove it");
                                                // Reached only after a match, so the blocked list
                                                // exists here.
                                                WorkerSettings.Instance.Blacklist.UserBlockedAppsFromJsonConfig.RemoveAt(appIndex);
                                            }
                                        }
                                        else // if new config does not carry the flag
                                        {
                                            if (appIndex == -1)
                                            { //This app is not found in old list , so add it to block list
                                                blacklistTempApps.Add(newUserApp);
                                            }
                                        }
                                    }

                                    // The blocked list is created only when there is something to
                                    // append.
                                    if (blacklistTempApps.Count > 0 && WorkerSettings.Instance.Blacklist.UserBlockedAppsFromJsonConfig == null)
                                    { //If no blocked apps in the original collection , then intialize it
                                        WorkerSettings.Instance.Blacklist.UserBlockedAppsFromJsonConfig = new List<Win32App>();
                                    }

                                    //Now add the temp App objetcs to the original Worker settings collection
                                    WorkerLogger.LogInfo($"Now add all new apps from temp collection to original blocked collection");
                                    foreach (var blockedApp in blacklistTempApps)
                                    {
                                        blockedApp.IsUserAppFromJson = true;
                                        WorkerSettings.Instance.Blacklist.UserBlockedAppsFromJsonConfig.Add(blockedApp);
                                        WorkerLogger.LogInfo($"Bloacked App: AppName = '{blockedApp.AppName}', ExeName = '{blockedApp.ExeName}', ExeNameWithoutExtension = '{blockedApp.ExeNameWithoutExtension}', ExePath = '{blockedApp.ExePath}', ExeFolder = '{blockedApp.ExeFolder}', AppTitle = '{blockedApp.AppTitle}', PublisherName = '{blockedApp.PublisherName}'");
                                    }

                                    // Updated whenever the file carried a non-empty blocked list,
                                    // whether or not anything changed.
                                    WorkerSettings.Instance.Blacklist.UserBlockedAppsFromJsonConfigLastUpdated = DateTime.Now.ToLocalTime();
                                    WorkerSettings.Instance.Blacklist.LastUpdated = DateTime.Now.ToLocalTime();
                                }
                                else
                                {
                                    WorkerLogger.LogInfo("No user allowed apps found in blacklist");
                                }
                            }
                            else
                            {
                                WorkerLogger.LogInfo("workerSettings: blacklist is null");
                            }

                            // Set whenever the settings were parsed, even if both lists were null
                            // and only the history values were copied.
                            WorkerSettings.Instance.LastUpdated = DateTime.Now.ToLocalTime();

                            WorkerLogger.LogInfo($"Successfully processed user json file = {filePath}, now delete it");
                            // The file is deleted only after a successful merge. When the shell is
                            // disabled, the settings are null or an exception occurs, it stays for
                            // a later event.
                            Helper.DeleteFile(filePath); //First try to delete file
                            return;
                        }
                        else
                        {
                            WorkerLogger.LogError("workerSettings is null");
                        }
                    }
                }
                else
                {
                    WorkerLogger.LogInfo($"Shell current status = {shellStatus.ToString()}, Expected Status = ShellIsEnabledForCurrentUser");
                }
            }
            catch (Exception ex)
            {
                // An exception here is logged and the file is not deleted; the semaphore is still
                // released below.
                WorkerLogger.LogException(ex, "Exception occurred in WatchUserSettingsFile");
            }
            finally
            {
                _userSettingsLock.Release();
            }
        }

        /// <summary>
        /// in case we are having any user specific settings
        /// </summary>
        private void InitializeUserApps()
        {
            // Restores settings saved earlier via Helper.LoadSettings into the singleton at
            // startup. Lists are replaced outright, not merged, and only when the saved list has
            // entries, so an empty or missing saved list keeps what the singleton already holds.
            try
            {
                var shellStatus = SettingsHandler.IsShellEnabledForCurrentUser();
                if (shellStatus == ShellStatus.ShellIsEnabledForCurrentUser)
                {
                    WorkerSettingsSaver? workerSettings = Helper.LoadSettings();

                    if (workerSettings != null)
                    {
                        var userWhitelist = workerSettings.Whitelist;
                        if (userWhitelist != null)
                        {
                            List<Win32App>? usersAllowedApps = userWhitelist.UserAllowedAppsFromJsonConfig;
                            if (usersAllowedApps != null && usersAllowedApps.Count > 0)
                            {
                                // The loaded list object itself becomes the singleton's list;
                                // later JSON merges add to and remove from it in place.
                                WorkerSettings.Instance.Whitelist.UserAllowedAppsFromJsonConfig = usersAllowedApps;
                            }
                        }


                        var userBlacklist = workerSettings.Blacklist;
                        if (userBlacklist != null)
                        {
                            List<Win32App>? usersBlockedApps = userBlacklist.UserBlockedAppsFromJsonConfig;
                            if (usersBlockedApps != null && usersBlockedApps.Count > 0)
                            {
                                WorkerSettings.Instance.Blacklist.UserBlockedAppsFromJsonConfig = usersBlockedApps;
                            }
                        }

                        WorkerSettings.Instance.MaintainHistory = workerSettings.MaintainHistory;  //Maintain History flag
                        // Same rule as for JSON loads: a saved day count of zero or less leaves
                        // the current value.
                        if (workerSettings.MaintainHistoryDays > 0) //Maintain History Days
                            WorkerSettings.Instance.MaintainHistoryDays = workerSettings.MaintainHistoryDays;//Persist Maintain History Days

                        // Restored only when non-empty; otherwise the singleton's current list is
                        // kept.
                        List<string> users = workerSettings.LoggedOffUsersList;//Persist Logged Off User Profile
                        if (users != null && users.Count > 0)
                            WorkerSettings.Instance.LoggedOffUsersList = users;
                    }

                  
                }
                else
                {
                    WorkerLogger.LogInfo($"Shell current status = {shellStatus.ToString()}, Expected Status = ShellIsEnabledForCurrentUser");
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged with an empty message and startup continues to the folder
                // watch.
                WorkerLogger.LogException(ex, "");
            }
        }
    }
}
