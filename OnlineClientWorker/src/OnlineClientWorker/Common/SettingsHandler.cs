/*
 * Loads and saves the worker's settings from local storage and decides whether the managed shell
 * applies to the logged-on user. Shell settings come from a helper extension process that writes a
 * base64 JSON file, which is read under a shared lock and then deleted. The shell check reads
 * dashboard settings, fills in the logged-on user if it is unknown, and updates shared
 * WorkerSettings state such as the logged-off user list. Every method catches and logs its own
 * exceptions and reports failure through null, empty or false.
 */
using CymeNex.Common.Api.ApiResponses;
using CymeNex.Common.Helpers;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace OnlineClientWorker
{
    public static class SettingsHandler
    {
        /// <summary>
        /// Builds the settings file path from the kiosk folder. It returns an empty string and logs
        /// an error when the folder is blank or looking it up throws.
        /// </summary>
        public static string GetShellSettingsEncryptedFilePath()
        {
            try
            {
                var kioskFolderPath = OnlineClientHelper.GetKioskFolderPath();
                if (!string.IsNullOrWhiteSpace(kioskFolderPath))
                {
                    var encryptedFilePath = Path.Combine(kioskFolderPath, Constants.Kiosk_Settings_Encrypted_File_Name);
                    return encryptedFilePath;
                }
            }
            catch (Exception ex)
            {
                // Cannot do anything
                WorkerLogger.LogException(ex, "");
            }

            WorkerLogger.LogError("Unable to get encrypted file path to fetch local shell settings");
            return string.Empty;
        }

        /// <summary>
        /// Runs the extension, then turns its plain-text output file into ShellSettings. It returns
        /// null when the process fails to start, the file is missing, the content or decoded text
        /// is blank, the JSON deserializes to null, or any step throws (for example, invalid
        /// base64).
        /// </summary>
        public static ShellSettings GetShellSettings()
        {
            // Held for the whole launch-wait-read-delete sequence, so two callers cannot run the
            // extension or read its output file at once. It is released in the finally block on
            // every path, including the early returns.
            Monitor.Enter(Helper.WorkerExtensionLock);
            try
            {
                string shellSettingsPath = Helper.GetConfigFolderPath();
                string ptfFilePath = Path.Combine(shellSettingsPath, Constants.Kiosk_Settings_Plain_Text_File_Name);

                var process = OnlineClientHelper.StartOnlineClientWorkerExtension("");
                if (process != null)
                {
                    // Polls every 200 ms with no timeout, blocking the calling thread while the
                    // lock is held until the extension exits.
                    while (Helper.IsProcessRunning(process))
                    {
                        WorkerLogger.LogInfo("ShellSettings: Waiting for OnlineClientWorkerExtension to finish running");
                        Task.Delay(200).Wait();
                    }

                    if (File.Exists(ptfFilePath))
                    {
                        string encodedContent = File.ReadAllText(ptfFilePath);
                        if (string.IsNullOrWhiteSpace(encodedContent))
                        {
                            WorkerLogger.LogError("Error - empty/null ptf file path");
                            return null;
                        }

                        // File content is base64 of UTF-8 JSON, decoded in that order before
                        // deserialization.
                        byte[] fromBase64 = Convert.FromBase64String(encodedContent);
                        string decodedContent = Encoding.UTF8.GetString(fromBase64);

                        if (string.IsNullOrWhiteSpace(decodedContent))
                        {
                            WorkerLogger.LogError("Error - cannot get shell settings from local ptf file as its content is either NULL or Empty");
                            return null;
                        }

                        var shellSettings = JsonConvert.DeserializeObject<ShellSettings>(decodedContent);
                        if (shellSettings == null)
                        {
                            WorkerLogger.LogError("Error - cannot get shell settings from ptf file as its content is JSON deserialized to NULL");
                            return null;
                        }

                        WorkerLogger.LogInfo("Successfully received shell settings from local storage, delete ptf file");
                        // Deleted only on success, so the next call cannot pick up a stale file.
                        // On every failure path the file is left in place.
                        Helper.DeleteFile(ptfFilePath);
                        return shellSettings;
                    }

                }
            }
            catch (Exception ex)
            {
                // Cannot do anything
                WorkerLogger.LogException(ex, "");
            }
            finally
            {
                Monitor.Exit(Helper.WorkerExtensionLock);
            }

            WorkerLogger.LogError("Error - failed to receive shell settings");
            return null;
        }

        /// <summary>
        /// Returns UnknownStatus when local settings are null or an exception is thrown before a
        /// status is set. Once the enabled flag is read, that status survives any later exception
        /// (for example, a null ShellTarget).
        /// </summary>
        public static ShellStatus IsShellEnabledForCurrentUser()
        {
            ShellStatus status = ShellStatus.UnknownStatus;

            try
            {
                var settingsResponse = SettingsHelper.GetSettingsFromLocalStorageEx();
                if (settingsResponse != null)
                {
                    WorkerLogger.LogInfo("Settings received from local storage");

                    bool isShellEnabled = settingsResponse.EnableManagedShell;
                    // Also stored in the shared WorkerSettings instance so other code sees the
                    // latest flag.
                    status = isShellEnabled ? ShellStatus.ShellIsEnabled : ShellStatus.ShellIsDisabled;
                    WorkerSettings.Instance.IsShellEnabled = isShellEnabled;
                    if (isShellEnabled)
                    {
                        string dashboardUsername = settingsResponse.ShellTarget.User;
                        string dashboardDomain = settingsResponse.ShellTarget.Domain;
                        // For example, domain "CORP" and user "kiosk" give "CORP\kiosk". A blank
                        // domain leaves just "kiosk".
                        string dashboardUserWithDomain = !string.IsNullOrWhiteSpace(dashboardDomain) ? dashboardDomain + "\\" + dashboardUsername : dashboardUsername;
                        
                        string loggedInUserWithDomain = WorkerSettings.Instance.LoggedOnUserWithDomain;
                        // Treats a blank value and the literal two-character text "" as an unknown
                        // user. It then resolves the current user, stores it, re-reads the
                        // domain-qualified form and runs the auto-logon handling.
                        if (string.IsNullOrWhiteSpace(loggedInUserWithDomain) || loggedInUserWithDomain.Equals(@"""""") == true)
                        {
                            string currentUser = Helper.GetCurrentUserEx(1);
                            if (!string.IsNullOrWhiteSpace(currentUser))
                            {
                                WorkerSettings.Instance.LoggedOnUser = currentUser;

                                loggedInUserWithDomain = WorkerSettings.Instance.LoggedOnUserWithDomain;

                                RunningProcessesWatcher.SessionHandler_UserAutoLogon();
                            }
                        }

                        WorkerLogger.LogInfo($"Dashboard User = '{dashboardUserWithDomain}', Logged-on User = '{loggedInUserWithDomain}'");

                        // Case-insensitive, so "CORP\kiosk" matches "corp\KIOSK" and upgrades the
                        // status to enabled-for-current-user.
                        if (dashboardUserWithDomain.Equals(loggedInUserWithDomain, StringComparison.CurrentCultureIgnoreCase) == true)
                        {
                            status = ShellStatus.ShellIsEnabledForCurrentUser;
                        }
                        // Remove the current user from logged-off user list
                        else if (WorkerSettings.Instance.LoggedOffUsersList != null &&
                            string.IsNullOrWhiteSpace(loggedInUserWithDomain) == false &&
                            WorkerSettings.Instance.LoggedOffUsersList.Contains(loggedInUserWithDomain))
                        {
                            // A non-target user who is logged on is taken off the logged-off list.
                            // The status stays ShellIsEnabled.
                            WorkerSettings.Instance.LoggedOffUsersList.Remove(loggedInUserWithDomain);
                        }
                    }
                    else
                    {
                        // Clear log-off list as managed Shell got disabled from the dashboard
                        if (WorkerSettings.Instance.LoggedOffUsersList != null &&
                            WorkerSettings.Instance.LoggedOffUsersList.Count > 0)
                        {
                            // Disabling the shell on the dashboard clears the whole logged-off
                            // list.
                            WorkerSettings.Instance.LoggedOffUsersList.Clear();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Cannot do anything
                WorkerLogger.LogException(ex, "");
            }

            return status;
        }

        /// <summary>
        /// Returns null for a missing file, unreadable JSON or JSON that deserializes to null,
        /// logging each case.
        /// </summary>
        public static WorkerSettings GetWorkerSettings(string filePath)
        {
            WorkerSettings workerSettings = null;

            try
            {
                var json = File.ReadAllText(filePath);
                workerSettings = JsonConvert.DeserializeObject<WorkerSettings>(json);
                if (workerSettings == null)
                {
                    WorkerLogger.LogError("Error - cannot get user settings from local file as its content is JSON deserialized to NULL");
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Cannot do anything
                WorkerLogger.LogException(ex, "Exception occurred on Json deserialization");
            }

            return workerSettings;
        }

        public static bool SaveWorkerSettings(WorkerSettings workerSettings, string filePath)
        {
            bool result = false;
            try
            {
                // Only overwrites a file that already exists; it never creates one. It returns
                // true only after the full serialized content has been written.
                if (workerSettings != null && File.Exists(filePath))
                {
                    var serializedContent = JsonConvert.SerializeObject(workerSettings);
                    if (string.IsNullOrWhiteSpace(serializedContent) == false)
                    {
                        File.WriteAllText(filePath, serializedContent);
                        result = true;
                    }
                    else
                    {
                        WorkerLogger.LogError("Error - failed to serialized user settings");
                    }
                }
                else
                {
                    WorkerLogger.LogError("user settings is null or target file path doesn't exist");
                }
            }
            catch (Exception ex)
            {
                // Cannot do anything
                WorkerLogger.LogException(ex, "Exception occurred on Json serialization");
            }

            return result;
        }
    }
}
