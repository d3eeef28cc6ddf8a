/*
 * Every five seconds, while a user is logged on and the shell is enabled for the current user, it
 * reads the consolidated allow and block lists. It then kills running processes that match a
 * blocked app and no allowed app. SessionHandler's logon and logoff events, and a public
 * auto-logon call, toggle a static flag that the loop reads. Logoff also adds the user to the
 * logged-off list and clears the logged-on user. A failed pass is logged, and the loop goes on.
 */
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace OnlineClientWorker
{
    /// <summary>
    /// The worker's process watchdog: from a user's logon to their logoff, while the shell is enabled for that user,
    /// it kills the running processes that the consolidated lists block and do not allow.
    /// </summary>
    public class RunningProcessesWatcher : BackgroundService
    {
        private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Static and volatile because session handlers on other threads set it and the loop reads
        /// it.
        /// </summary>
        private static volatile bool _userLoggedOn;

        public RunningProcessesWatcher()
        {
            // Removing before adding keeps one subscription per static handler, even if more than
            // one instance is constructed.
            SessionHandler.UserLogon -= SessionHandler_UserLogon;
            SessionHandler.UserLogon += SessionHandler_UserLogon;
            SessionHandler.UserLogoff -= SessionHandler_UserLogoff;
            SessionHandler.UserLogoff += SessionHandler_UserLogoff;
        }

        private static void SessionHandler_UserLogon(object? sender, SessionChangeDescription e)
        {
            WorkerLogger.LogInfo("User logon: start checking running processes");
            _userLoggedOn = true;
        }

        private static void SessionHandler_UserLogoff(object? sender, SessionChangeDescription e)
        {
            WorkerLogger.LogInfo("User logoff: stop checking running processes");
            _userLoggedOn = false;
            string user = WorkerSettings.Instance.LoggedOnUserWithDomain;
            // Skips blank names and duplicates, so each user appears in the list once.
            if (!string.IsNullOrWhiteSpace(user) && !WorkerSettings.Instance.LoggedOffUsersList.Contains(user))
            {
                WorkerSettings.Instance.LoggedOffUsersList.Add(user);
            }
            WorkerSettings.Instance.LoggedOnUser = null;
        }

        /// <summary>
        /// Public entry that only sets the flag, for callers that do not go through
        /// SessionHandler's events.
        /// </summary>
        public static void SessionHandler_UserAutoLogon()
        {
            WorkerLogger.LogInfo("User auto logon: start checking running processes");
            _userLoggedOn = true;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Because of &&, the shell status is checked only while the flag is set.
                    if (_userLoggedOn && SettingsHandler.IsShellEnabledForCurrentUser() == ShellStatus.ShellIsEnabledForCurrentUser)
                    {
                        KillBlockedProcesses();
                    }
                }
                catch (Exception ex)
                {
                    WorkerLogger.LogException(ex, "Exception occurred while checking running processes");
                }
                // Waits after every pass, including a failed one. Once stoppingToken is cancelled,
                // the delay throws, which ends ExecuteAsync.
                await Task.Delay(CheckInterval, stoppingToken);
            }
        }

        private static void KillBlockedProcesses()
        {
            var (allowedApps, blockedApps) = Helper.GetConsolidatedApps();
            var processesToKill = new Dictionary<string, string>();
            foreach (var (exeName, exePath) in Helper.GetRunningProcesses())
            {
                // Allowed wins: a process is killed only if a blocked entry matches it and no
                // allowed entry does.
                if (blockedApps.Any(app => IsMatch(app, exeName, exePath)) && !allowedApps.Any(app => IsMatch(app, exeName, exePath)))
                {
                    // Keyed by the name without its extension, so processes sharing a name
                    // collapse into one entry holding the last path seen.
                    processesToKill[Path.GetFileNameWithoutExtension(exeName)] = exePath;
                }
            }

            if (processesToKill.Count > 0)
            {
                Helper.KillProcess(processesToKill);
            }
        }

        private static bool IsMatch(Win32App app, string exeName, string exePath)
        {
            // Matches if any of four comparisons succeeds: full path, exe name, app name against
            // exe name, or name without extension. For example, a blocked ExeName of "notepad.exe"
            // matches notepad.exe running from any folder.
            return IsSame(app.ExePath, exePath) || IsSame(app.ExeName, exeName) || IsSame(app.AppName, exeName) ||
                IsSame(app.ExeNameWithoutExtension, Path.GetFileNameWithoutExtension(exeName));
        }

        private static bool IsSame(string value, string other)
        {
            // A blank value on either side never matches, so an entry with only a path set can
            // match only by path, never by name.
            return !string.IsNullOrWhiteSpace(value) && !string.IsNullOrWhiteSpace(other) && value.Equals(other, StringComparison.OrdinalIgnoreCase);
        }
    }
}
