/*
 * Integration tests for the worker's settings handling and process watchdog. They place a user
 * settings file, an encrypted kiosk settings file or saved lists where the worker reads them. Then
 * they start either the folder watcher alone or the whole host from Program. Afterwards they check
 * WorkerSettings.Instance, the files left behind, and whether sample processes were killed. The
 * settings are a shared singleton and the files outlive each test, so the constructor clears both
 * before every test. Timing rests on sleeps and polling, and the sample processes need the Unix
 * sleep and setsid tools.
 */
using CymeNex.Common.Api.ApiResponses;
using CymeNex.Common.Encryption;
using CymeNex.Common.Helpers;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using OnlineClientWorker;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace OnlineClient.Tests
{
    public class WorkerTests
    {
        /// <summary>
        /// Static paths computed once and shared by every test in the class.
        /// </summary>
        private static readonly string ConfigFolder = Helper.GetConfigFolderPath();
        private static readonly string UserSettingsFile = Path.Combine(ConfigFolder, "usersettings.json");
        private static readonly string KioskSettingsFile = Path.Combine(OnlineClientHelper.GetKioskFolderPath(), "kiosk_settings.enc");

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every one. File.Delete
        /// does not throw on a missing file, but it does throw when the folder is missing. That is
        /// why the settings folder is created before its file is deleted.
        /// </summary>
        public WorkerTests()
        {
            File.Delete(UserSettingsFile);
            File.Delete(KioskSettingsFile);
            File.Delete(Path.Combine(Directory.CreateDirectory(OnlineClientHelper.GetSettingsFolderPath()).FullName, "worker_settings.json"));
            TestSupport.ResetWorker();
        }

        /// <summary>
        /// Newtonsoft serializes anonymous objects with their property names as given, which lets
        /// the tests write only the fields they need.
        /// </summary>
        private static void WriteUserSettings(object settings)
        {
            File.WriteAllText(UserSettingsFile, JsonConvert.SerializeObject(settings));
        }

        [Fact]
        public async Task UserSettingsFile_IsMergedIntoTheListsAndDeleted_ThenSavedAndRestored()
        {
            TestSupport.SetDashboardShell(true);
            await TestSupport.StartAsync(new JsonConfigFolderWatcher(NullLogger<JsonConfigFolderWatcher>.Instance));

            // The file's Created and Changed events wait on the settings store, then run at once: an app with no path is still added once
            object settingsStoreLock = typeof(LocalSettingsHelper).GetField("_lock", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Writing the file while holding LocalSettingsHelper's private static lock, reached by
            // reflection, makes both of the watcher's handlers block. The 1.5 s sleep gives them
            // time to be raised and queued on the lock before it is released.
            lock (settingsStoreLock)
            {
                WriteUserSettings(new
                {
                    MaintainHistory = true,
                    MaintainHistoryDays = 5,
                    Whitelist = new { UserAllowedAppsFromJsonConfig = new[] { new { ExeName = "allowed.exe", ExePath = "/opt/allowed.exe" } } },
                    Blacklist = new { UserBlockedAppsFromJsonConfig = new object[] { new { ExeName = "blocked.exe", ExePath = "/opt/blocked.exe" }, new { ExeName = "named.exe" } } }
                });
                Thread.Sleep(1500);
            }
            // The watcher deletes the file once it has merged it. The extra 500 ms lets the second
            // queued handler finish before the lists are checked.
            Assert.True(TestSupport.WaitUntil(() => !File.Exists(UserSettingsFile)));
            Thread.Sleep(500);
            Assert.Single(WorkerSettings.Instance.Blacklist.UserBlockedAppsFromJsonConfig, a => a.ExeName == "named.exe");
            Assert.Contains(WorkerSettings.Instance.Whitelist.UserAllowedAppsFromJsonConfig, a => a.ExePath == "/opt/allowed.exe");
            Assert.Contains(WorkerSettings.Instance.Blacklist.UserBlockedAppsFromJsonConfig, a => a.ExePath == "/opt/blocked.exe");
            Assert.True(WorkerSettings.Instance.MaintainHistory);
            Assert.Equal(5, WorkerSettings.Instance.MaintainHistoryDays);

            // Stopping SettingTimerService is expected to persist the current settings, so
            // LoadSettings must read back the merged lists.
            await new SettingTimerService(NullLogger<SettingTimerService>.Instance).StopAsync(CancellationToken.None);
            WorkerSettingsSaver restored = Helper.LoadSettings();
            Assert.Contains(restored.Whitelist.UserAllowedAppsFromJsonConfig, a => a.ExePath == "/opt/allowed.exe");
            Assert.Contains(restored.Blacklist.UserBlockedAppsFromJsonConfig, a => a.ExePath == "/opt/blocked.exe");
        }

        [Fact]
        public async Task UserSettingsMerge_AddsOnlyNewAppsAndRemovesMarkedOnes()
        {
            TestSupport.SetDashboardShell(true);
            WorkerSettings.Instance.Whitelist.UserAllowedAppsFromJsonConfig = new List<Win32App>
            {
                new Win32App { ExePath = "/opt/keep.exe" }, new Win32App { ExePath = "/opt/old.exe" }
            };
            var watcher = new JsonConfigFolderWatcher(NullLogger<JsonConfigFolderWatcher>.Instance);
            WriteUserSettings(new
            {
                Whitelist = new
                {
                    UserAllowedAppsFromJsonConfig = new object[]
                    {
                        new { ExePath = "/opt/keep.exe" },
                        new { ExePath = "/opt/old.exe", RemoveFromListIfPresent = true },
                        new { ExePath = "/opt/new.exe" }
                    }
                }
            });
            // The file is written before the watcher starts, so this checks that a file already
            // waiting is merged too, not only one that raises change events.
            await TestSupport.StartAsync(watcher);

            Assert.True(TestSupport.WaitUntil(() => !File.Exists(UserSettingsFile)));
            // Traced: keep.exe is already present and is not added again, old.exe is marked for
            // removal and is dropped, and new.exe is appended, which leaves keep then new.
            Assert.Equal(new[] { "/opt/keep.exe", "/opt/new.exe" }, WorkerSettings.Instance.Whitelist.UserAllowedAppsFromJsonConfig.Select(a => a.ExePath));
        }

        [Fact]
        public async Task Gate_ShellEnabledForAnotherUser_LeavesUserSettingsAlone()
        {
            TestSupport.SetDashboardShell(true, "someone-else");
            WriteUserSettings(new { Whitelist = new { UserAllowedAppsFromJsonConfig = new[] { new { ExePath = "/opt/a.exe" } } } });

            await TestSupport.StartAsync(new JsonConfigFolderWatcher(NullLogger<JsonConfigFolderWatcher>.Instance));

            // The shell counts as enabled even though it belongs to another user, yet the watcher
            // neither merges nor deletes the file, and the list stays null.
            Assert.Equal(ShellStatus.ShellIsEnabled, SettingsHandler.IsShellEnabledForCurrentUser());
            Assert.True(File.Exists(UserSettingsFile));
            Assert.Null(WorkerSettings.Instance.Whitelist.UserAllowedAppsFromJsonConfig);
        }

        [Fact]
        public async Task KioskSettings_WaitingAtTheStart_BecomeTheDashboardWhitelist()
        {
            TestSupport.SetDashboardShell(true);
            // Gives %PROGRAMFILES% a known value so the first locator's expansion can be checked.
            Environment.SetEnvironmentVariable("PROGRAMFILES", "/opt/pf");
            var shellSettings = new ShellSettings
            {
                AllowedApps = new List<AllowedApp>
                {
                    new AllowedApp { Name = "Browser", AppLocator = "%PROGRAMFILES%/browser/chrome.exe --incognito" },
                    new AllowedApp { Name = "Notes", AppLocator = "%APPDATA%/notes.exe" }
                }
            };
            // The kiosk settings are written encrypted with SymmetricKeyEncryptionHelper, which
            // the worker is expected to decrypt when it starts.
            File.WriteAllText(KioskSettingsFile, SymmetricKeyEncryptionHelper.EncryptString(JsonConvert.SerializeObject(shellSettings)));

            IHost host = await StartWorkerAsync();
            // Polls until both apps reach the dashboard whitelist. The null-conditional covers the
            // time before the list exists.
            Assert.True(TestSupport.WaitUntil(() => WorkerSettings.Instance.Whitelist.UserAllowedAppsFromDashboard?.Count == 2));
            await StopAsync(host);

            var apps = WorkerSettings.Instance.Whitelist.UserAllowedAppsFromDashboard;
            // "%PROGRAMFILES%/browser/chrome.exe --incognito" becomes ExePath
            // "/opt/pf/browser/chrome.exe" with the argument dropped and ExeName "chrome.exe".
            // %APPDATA% maps to the roaming application data folder.
            Assert.Equal("/opt/pf/browser/chrome.exe", apps[0].ExePath);
            Assert.Equal("chrome.exe", apps[0].ExeName);
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/notes.exe", apps[1].ExePath);
            // No kiosk_settings.ptf may be left in the config folder after the kiosk settings are
            // handled.
            Assert.False(File.Exists(Path.Combine(ConfigFolder, "kiosk_settings.ptf")));
        }

        /// <summary>
        /// Saved lists that block copies of sleep named ocwblocked and ocwallowed, and allow ocwallowed.
        /// </summary>
        private static void SaveUserLists()
        {
            // ocwallowed is on both lists, and the start test expects it to survive, so the
            // whitelist entry cancels the block. MaintainHistoryDays is set to 9 as a value to
            // look for after the lists are restored.
            var saved = new WorkerSettingsSaver { MaintainHistoryDays = 9 };
            saved.Blacklist.UserBlockedAppsFromJsonConfig = new List<Win32App> { new Win32App { ExeName = "ocwblocked" }, new Win32App { ExeName = "ocwallowed" } };
            saved.Whitelist.UserAllowedAppsFromJsonConfig = new List<Win32App> { new Win32App { ExeName = "ocwallowed" } };
            LocalSettingsHelper.AddUpdateSetting("worker_settings", saved, false);
        }

        /// <summary>
        /// A copy of sleep under a name of the test's own, in a session of its own: the watchdog leaves session 0 alone.
        /// </summary>
        private static Process StartCopyOfSleep(string name)
        {
            string file = Path.Combine(Path.GetTempPath(), name);
            // Copying sleep under a new file name gives a process whose name matches the saved
            // lists; overwriting lets reruns reuse the same file.
            File.Copy("/bin/sleep", file, true);
            return Process.Start("setsid", file + " 60");
        }

        private static async Task<IHost> StartWorkerAsync()
        {
            // Builds the same host the program runs, with empty arguments; starting it runs all
            // its hosted services.
            IHost host = Program.CreateHostBuilder(new string[0]).Build();
            await host.StartAsync();
            return host;
        }

        /// <summary>
        /// The host is stopped and disposed before the processes are killed, so the watchdog is no
        /// longer acting. Null entries are skipped, such as a process the test never got to create.
        /// Kill throws InvalidOperationException for a process that has already exited, and that
        /// exception is ignored.
        /// </summary>
        private static async Task StopAsync(IHost host, params Process[] processes)
        {
            await host.StopAsync();
            host.Dispose();
            foreach (var p in processes.Where(p => p != null))
            {
                try { p.Kill(); } catch (InvalidOperationException) { }
                p.Dispose();
            }
        }

        [Fact]
        public async Task Start_RestoresTheSavedLists_KillsWhatTheyBlockAndNotAllow_UntilTheUserLogsOff()
        {
            TestSupport.SetDashboardShell(true);
            SaveUserLists();
            // An allowed system folder, as the default whitelist names them, cancels no block
            WorkerSettings.Instance.Whitelist.SystemApps.Add(new Win32App { ExeFolder = Path.GetTempPath(), IsSystemApp = true });
            var blocked = StartCopyOfSleep("ocwblocked");
            var allowed = StartCopyOfSleep("ocwallowed");
            // Lets both copies appear before the worker's first scan.
            Thread.Sleep(300);

            IHost host = await StartWorkerAsync();
            Process blockedAfterLogoff = null;
            try
            {
                // The blocked copy must be killed within 3 s, while the copy that is also allowed
                // keeps running.
                Assert.True(TestSupport.WaitUntil(() => blocked.HasExited, 3000));
                Assert.False(allowed.HasExited);
                // On start the worker fills its default lists, with its own executable among the
                // allowed apps and Taskmgr among the blocked system apps. The 9 and the two saved
                // blocked apps show that the saved settings were restored, not replaced.
                Assert.Contains(WorkerSettings.Instance.Whitelist.IxvatorApps, a => a.ExeName == "OnlineClientWorker.exe");
                Assert.Contains(WorkerSettings.Instance.Blacklist.SystemApps, a => a.ExeNameWithoutExtension == "Taskmgr");
                Assert.Equal(9, WorkerSettings.Instance.MaintainHistoryDays);
                Assert.Equal(2, Helper.LoadSettings().Blacklist.UserBlockedAppsFromJsonConfig.Count);

                var logoff = (EventHandler<SessionChangeDescription>)typeof(SessionHandler).GetField("UserLogoff", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                logoff(null, default);
                Assert.Equal(Environment.UserDomainName + "\\" + Environment.UserName, Assert.Single(WorkerSettings.Instance.LoggedOffUsersList));
                Assert.Null(WorkerSettings.Instance.LoggedOnUser);
                // A new blocked copy must still be alive after 6 s, so the watchdog kills nothing
                // while no user is logged on.
                blockedAfterLogoff = StartCopyOfSleep("ocwblocked");
                Thread.Sleep(6000);
                Assert.False(blockedAfterLogoff.HasExited);
            }
            finally
            {
                await StopAsync(host, blocked, allowed, blockedAfterLogoff);
            }
        }

        [Fact]
        public async Task Watchdog_KillsNothingWhileAnUpgradeMarkerWaits()
        {
            TestSupport.SetDashboardShell(true);
            SaveUserLists();
            string marker = Path.Combine(OnlineClientHelper.GetKioskWatchdogFolder(), "ServiceUpgradeStart.txt");
            // While ServiceUpgradeStart.txt sits in the watchdog folder, the blocked copy is
            // expected to survive the one-second wait below. The finally block deletes the marker
            // so that no later test runs with it.
            File.WriteAllText(marker, "");
            var blocked = StartCopyOfSleep("ocwblocked");
            Thread.Sleep(300);

            IHost host = await StartWorkerAsync();
            try
            {
                Thread.Sleep(1000);
                Assert.False(blocked.HasExited);
            }
            finally
            {
                File.Delete(marker);
                await StopAsync(host, blocked);
            }
        }

        [Fact]
        public async Task WorkerExtension_AnswersEachOfConcurrentCallers()
        {
            // Four concurrent calls on the thread pool must each get the temp path without its
            // trailing slash.
            var answers = await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => Task.Run(() => Helper.GetUserRelatedEnvironmentVariables().tempFolder)));

            Assert.All(answers, temp => Assert.Equal(Path.GetTempPath().TrimEnd('/'), temp));
        }
    }
}
