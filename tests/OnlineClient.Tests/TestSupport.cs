using CymeNex.Common.Api.ApiResponses;
using CymeNex.Common.Helpers;
using OnlineClientWorker;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OnlineClient.Tests
{
    internal static class TestSupport
    {
        /// <summary>
        /// Dashboard settings in local storage that enable the shell for the user the worker's extension reports, or for another user.
        /// </summary>
        public static void SetDashboardShell(bool enabled, string user = null)
        {
            LocalSettingsHelper.AddUpdateSetting(SettingsHelper.DashboardSettingsKey, new SettingsResponse
            {
                EnableManagedShell = enabled,
                ShellTarget = new ShellTarget { User = user ?? Environment.UserName, Domain = Environment.UserDomainName }
            }, false);
        }

        public static void ResetWorker()
        {
            // Each test starts its own watchers: those of the test before stop watching
            foreach (var (type, field) in new[] { (typeof(JsonConfigFolderWatcher), "_jsonConfigWatcher"), (typeof(KioskFolderWatcher), "_kioskSettingsWatcher") })
            {
                (type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null) as FileSystemWatcher)?.Dispose();
            }
            WorkerSettings.Instance = new WorkerSettings();
            Helper.InitSettings();
        }

        /// <summary>
        /// Starts a hosted service as the host does and waits until its start work is done.
        /// </summary>
        public static async Task StartAsync(BackgroundService service)
        {
            await service.StartAsync(CancellationToken.None);
            await service.ExecuteTask;
        }

        public static bool WaitUntil(Func<bool> condition, int timeoutMs = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
