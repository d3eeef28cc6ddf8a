using System.ServiceProcess;

namespace OnlineClientMaintenanceService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] servicesToRun = new ServiceBase[]
            {
                new OnlineClientMaintenanceService()
            };
            
            // Blocks until the service stops, and expects to be started by the service control
            // manager.
            ServiceBase.Run(servicesToRun);
        }
    }
}
