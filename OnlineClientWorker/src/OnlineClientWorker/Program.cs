/*
 * Logs the start and loads the settings, then builds and runs a host that acts as a Windows
 * service when the service manager starts it. The host runs four hosted background services. The
 * logger is disposed however Run ends, including on an exception.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace OnlineClientWorker
{
    public class Program
    {
        public static void Main(string[] args)
        {
            try
            {
                WorkerLogger.LogInfo("OnlineClientWorker starting");
                // Settings are loaded before the host starts, so the hosted services can read them
                // when they start.
                Helper.InitSettings();
                CreateHostBuilder(args).Build().Run();
            }
            finally
            {
                WorkerLogger.Dispose();
            }
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .UseWindowsService()
                .ConfigureServices(services =>
                {
                    // SessionHandler replaces the host lifetime only under the service manager;
                    // otherwise the default lifetime is used.
                    if (WindowsServiceHelpers.IsWindowsService())
                    {
                        services.AddSingleton<IHostLifetime, SessionHandler>();
                    }
                    // The hosted services are started in the order they are registered.
                    services.AddHostedService<KioskFolderWatcher>();
                    services.AddHostedService<JsonConfigFolderWatcher>();
                    services.AddHostedService<SettingTimerService>();
                    services.AddHostedService<RunningProcessesWatcher>();
                });
    }
}
