using CymeNex.Common.Api.ApiResponses;
using CymeNex.Common.Encryption;
using CymeNex.Common.Helpers;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using OnlineClientWorker;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace OnlineClient.Tests
{
    public class WorkerTests
    {
        private static readonly string ConfigFolder = Helper.GetConfigFolderPath();
        private static readonly string UserSettingsFile = Path.Combine(ConfigFolder, "usersettings.json");
        private static readonly string KioskSettingsFile = Path.Combine(OnlineClientHelper.GetKioskFolderPath(), "kiosk_settings.enc");

        public WorkerTests()
        {
            File.Delete(UserSettingsFile);
            File.Delete(KioskSettingsFile);
            File.Delete(Path.Combine(Directory.CreateDirectory(OnlineClientHelper.GetSettingsFolderPath()).FullName, "worker_settings.json"));
            TestSupport.ResetWorker();
        }

        private static void WriteUserSettings(object settings)
        {
            File.WriteAllText(UserSettingsFile, JsonConvert.SerializeObject(settings));
        }

        [Fact]
        public async Task Start_SetsDefaultListsAndRestoresSavedUserLists()
        {
            TestSupport.SetDashboardShell(true);
            var saved = new WorkerSettingsSaver { MaintainHistoryDays = 9 };
            saved.Blacklist.UserBlockedAppsFromJsonConfig = new List<Win32App> { new Win32App { ExeName = "saved.exe" } };
            LocalSettingsHelper.AddUpdateSetting("worker_settings", saved, false);

            await TestSupport.StartAsync(new JsonConfigFolderWatcher(NullLogger<JsonConfigFolderWatcher>.Instance));

            Assert.Contains(WorkerSettings.Instance.Whitelist.IxvatorApps, a => a.ExeName == "OnlineClientWorker.exe");
            Assert.Contains(WorkerSettings.Instance.Blacklist.SystemApps, a => a.ExeNameWithoutExtension == "Taskmgr");
            Assert.Equal("saved.exe", WorkerSettings.Instance.Blacklist.UserBlockedAppsFromJsonConfig.Single().ExeName);
            Assert.Equal(9, WorkerSettings.Instance.MaintainHistoryDays);
        }

        [Fact]
        public async Task UserSettingsFile_IsMergedIntoTheListsAndDeleted_ThenSavedAndRestored()
        {
            TestSupport.SetDashboardShell(true);
            await TestSupport.StartAsync(new JsonConfigFolderWatcher(NullLogger<JsonConfigFolderWatcher>.Instance));

            WriteUserSettings(new
            {
                MaintainHistory = true,
                MaintainHistoryDays = 5,
                Whitelist = new { UserAllowedAppsFromJsonConfig = new[] { new { ExeName = "allowed.exe", ExePath = "/opt/allowed.exe" } } },
                Blacklist = new { UserBlockedAppsFromJsonConfig = new[] { new { ExeName = "blocked.exe", ExePath = "/opt/blocked.exe" } } }
            });
            Assert.True(TestSupport.WaitUntil(() => !File.Exists(UserSettingsFile)));
            Assert.Contains(WorkerSettings.Instance.Whitelist.UserAllowedAppsFromJsonConfig, a => a.ExePath == "/opt/allowed.exe");
            Assert.Contains(WorkerSettings.Instance.Blacklist.UserBlockedAppsFromJsonConfig, a => a.ExePath == "/opt/blocked.exe");
            Assert.True(WorkerSettings.Instance.MaintainHistory);
            Assert.Equal(5, WorkerSettings.Instance.MaintainHistoryDays);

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
            await TestSupport.StartAsync(watcher);

            Assert.True(TestSupport.WaitUntil(() => !File.Exists(UserSettingsFile)));
            Assert.Equal(new[] { "/opt/keep.exe", "/opt/new.exe" }, WorkerSettings.Instance.Whitelist.UserAllowedAppsFromJsonConfig.Select(a => a.ExePath));
        }

        [Fact]
        public async Task Gate_ShellEnabledForAnotherUser_LeavesUserSettingsAlone()
        {
            TestSupport.SetDashboardShell(true, "someone-else");
            WriteUserSettings(new { Whitelist = new { UserAllowedAppsFromJsonConfig = new[] { new { ExePath = "/opt/a.exe" } } } });

            await TestSupport.StartAsync(new JsonConfigFolderWatcher(NullLogger<JsonConfigFolderWatcher>.Instance));

            Assert.Equal(ShellStatus.ShellIsEnabled, SettingsHandler.IsShellEnabledForCurrentUser());
            Assert.True(File.Exists(UserSettingsFile));
            Assert.Null(WorkerSettings.Instance.Whitelist.UserAllowedAppsFromJsonConfig);
        }

        [Fact]
        public async Task KioskSettings_BecomeTheDashboardWhitelist()
        {
            TestSupport.SetDashboardShell(true);
            Environment.SetEnvironmentVariable("PROGRAMFILES", "/opt/pf");
            var shellSettings = new ShellSettings
            {
                AllowedApps = new List<AllowedApp>
                {
                    new AllowedApp { Name = "Browser", AppLocator = "%PROGRAMFILES%/browser/chrome.exe --incognito" },
                    new AllowedApp { Name = "Notes", AppLocator = "%APPDATA%/notes.exe" }
                }
            };
            File.WriteAllText(KioskSettingsFile, SymmetricKeyEncryptionHelper.EncryptString(JsonConvert.SerializeObject(shellSettings)));

            await TestSupport.StartAsync(new KioskFolderWatcher(NullLogger<KioskFolderWatcher>.Instance));

            Assert.True(TestSupport.WaitUntil(() => WorkerSettings.Instance.Whitelist.UserAllowedAppsFromDashboard?.Count == 2));
            var apps = WorkerSettings.Instance.Whitelist.UserAllowedAppsFromDashboard;
            Assert.Equal("/opt/pf/browser/chrome.exe", apps[0].ExePath);
            Assert.Equal("chrome.exe", apps[0].ExeName);
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/notes.exe", apps[1].ExePath);
            Assert.False(File.Exists(Path.Combine(ConfigFolder, "kiosk_settings.ptf")));
        }

        [Fact]
        public void Watchdog_KillsOnlyProcessesThatAreBlockedAndNotAllowed()
        {
            WorkerSettings.Instance.Blacklist.UserBlockedAppsFromJsonConfig = new List<Win32App>
            {
                new Win32App { ExeName = "sleep" }, new Win32App { ExeName = "tail" }
            };
            WorkerSettings.Instance.Whitelist.UserAllowedAppsFromJsonConfig = new List<Win32App> { new Win32App { ExeName = "tail" } };
            // setsid gives each process a session of its own: the watchdog leaves session 0 alone
            using var blocked = Process.Start("setsid", "sleep 60");
            using var allowed = Process.Start("setsid", "tail -f /dev/null");
            Thread.Sleep(300);

            try
            {
                RunningProcessesWatcher.KillBlockedProcesses();

                Assert.True(TestSupport.WaitUntil(() => blocked.HasExited, 3000));
                Assert.False(allowed.HasExited);
            }
            finally
            {
                foreach (var p in new[] { blocked, allowed })
                {
                    try { p.Kill(); } catch (InvalidOperationException) { }
                }
            }
        }

        [Fact]
        public void Watchdog_KillsNothingWhileAnUpgradeMarkerWaits()
        {
            string marker = Path.Combine(OnlineClientHelper.GetKioskWatchdogFolder(), "ServiceUpgradeStart.txt");
            File.WriteAllText(marker, "");
            WorkerSettings.Instance.Blacklist.UserBlockedAppsFromJsonConfig = new List<Win32App> { new Win32App { ExeName = "sleep" } };
            using var blocked = Process.Start("setsid", "sleep 60");
            Thread.Sleep(300);
            try
            {
                RunningProcessesWatcher.KillBlockedProcesses();
                Thread.Sleep(300);
                Assert.False(blocked.HasExited);
            }
            finally
            {
                File.Delete(marker);
                blocked.Kill();
            }
        }
    }
}
