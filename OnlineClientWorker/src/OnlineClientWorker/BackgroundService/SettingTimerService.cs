/*
 * Periodically persists worker settings while the shell is enabled for the current user.
 * StartAsync arms a timer that fires at once and then every 300 seconds; each tick checks the
 * shell status and saves only when it is enabled. StopAsync stops further ticks and saves once
 * more whatever the status, and DisposeAsync then releases the timer.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace OnlineClientWorker
{
    class SettingTimerService : IHostedService, IAsyncDisposable
    {
        private readonly ILogger<SettingTimerService> _logger;
        /// <summary>
        /// Counts only ticks that saved; incremented with Interlocked because timer callbacks run
        /// on thread-pool threads and can overlap when a save outlasts the period.
        /// </summary>
        private int _executionCount = 0;
        private Timer _timer;

        private readonly Task _completedTask = Task.CompletedTask;

        public SettingTimerService(ILogger<SettingTimerService> logger)
        {
            _logger = logger;
        }

        public Task StartAsync(CancellationToken stoppingToken)
        {
            WorkerLogger.LogInfo($"SettingTimerService is running.");
            // A due time of zero makes the first check run immediately rather than after five
            // minutes.
            _timer = new Timer(SaveWorkerSettings, null, TimeSpan.Zero, TimeSpan.FromSeconds(300));
            return _completedTask;
        }

        private void SaveWorkerSettings(object state)
        {
            ShellStatus status = SettingsHandler.IsShellEnabledForCurrentUser();
            if (status == ShellStatus.ShellIsEnabledForCurrentUser)
            {
                var count = Interlocked.Increment(ref _executionCount);
                WorkerLogger.LogInfo($"SettingTimerService is working, execution count: {count}, Save the file");
                Helper.SaveSettings();
            }
            else
            {
                // Any status other than enabled skips the save, and the counter does not advance.
                WorkerLogger.LogInfo($"Shell current status = {status.ToString()}, Expected Status = ShellIsEnabledForCurrentUser");
            }
        }

        public Task StopAsync(CancellationToken stoppingToken)
        {
            WorkerLogger.LogInfo($"SettingTimerService is stopping.");
            // An infinite due time with period 0 disables ticks without disposing; a callback
            // already running can still overlap the final save below.
            _timer?.Change(Timeout.Infinite, 0);
            // Unlike the timer path, this save does not depend on shell status.
            Helper.SaveSettings();
            return _completedTask;
        }

        public async ValueTask DisposeAsync()
        {
            // Awaiting the timer's async disposal waits for a running callback to finish; a null
            // timer fails the pattern and is skipped.
            if (_timer is IAsyncDisposable timer)
            {
                await timer.DisposeAsync();
            }

            _timer = null;
        }
    }
}
