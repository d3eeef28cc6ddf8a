/*
 * Windows service that, on start, logs its version, start time and arguments, then has
 * OnlineClientHelper start the agent update and uninstall file watchers and the monitoring timers.
 * A background task then waits one minute and, if recovery is flagged, processes a recovery info
 * file. Exceptions are logged rather than rethrown, so OnStart returns normally. OnStop only logs
 * the stop time.
 */
using CymeNex.Common.Helpers;
using CymeNex.Common.Logs;
using OnlineClientMaintenanceService.Helpers;
using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace OnlineClientMaintenanceService
{
    public class OnlineClientMaintenanceService : ServiceBase
    {
        /// <summary>
        /// Used both as ServiceName and as the prefix of the argument-count log line.
        /// </summary>
        private const string SERVICE_NAME = "OnlineClient Maintenance Service";

        /// <summary>
        /// Set on the first OnStart and never cleared, so a repeated OnStart on the same instance
        /// only logs and returns.
        /// </summary>
        private bool _serviceStarted;
        private IContainer components;
        private DateTime serviceStartedAt = DateTime.Now;

        public OnlineClientMaintenanceService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                if (_serviceStarted)
                {
                    LogsManager.Log("OnlineClientUpdater Service already started");
                    return;
                }

                _serviceStarted = true;
                LogsManager.Log("OnlineClientUpdater Service started");

                // Reset here so the logged time reflects this start rather than object
                // construction.
                serviceStartedAt = DateTime.Now;
                LogServiceStartedInfo();
                LogStartupActivities(args);
                WatchOnlineClientAgentUpdate();
            }
            catch (Exception ex)
            {
                LogsManager.Log(ex);
            }
        }

        private void LogServiceStartedInfo()
        {
            // This line is outside the try below, so an exception here reaches OnStart's catch and
            // skips argument logging and watcher startup.
            LogsManager.Log("\n\nOnlineClient Maintenance Service Assembly Version : " + AssemblyInfoHelper.GetAssemblyVersion());
           
            try
            {
                LogsManager.Log("OnlineClient Maintenance Service started at " + ExtensionMethodsHelper.GetDisplayableDate(serviceStartedAt));
            }
            catch (Exception ex)
            {
                LogsManager.Log(ex);
            }
        }

        private void LogStartupActivities(string[] args)
        {
            try
            {
                if (args != null)
                {
                    LogsManager.Log($"{SERVICE_NAME} args count : {args.Length}");
                    // Arguments are numbered from 1; for example, args {"a","b"} log as Arg 1 : a
                    // and Arg 2 : b.
                    int argCount = 1;
                    foreach (var arg in args)
                    {
                        LogsManager.Log($"Arg {argCount} : {arg}");
                        ++argCount;
                    };
                }
                else
                {
                    LogsManager.Log("OnlineClient Maintenance Service args NULL");
                }
            }
            catch (Exception ex)
            {
                LogsManager.Log(ex);
            }
        }

        private void WatchOnlineClientAgentUpdate()
        {
            try
            {
                LogsManager.Log("Watch OnlineClient Agent update");
                OnlineClientHelper.StartFileSystemWatcherForAgentUpdate();
                OnlineClientHelper.StartTimerToCheckFileSystemWatcherForAgentUpdate();

                OnlineClientHelper.StartFileSystemWatcherForAgentUninstallation();
                OnlineClientHelper.StartTimerToMonitorAgentAndRemoteSupportService();

                // Runs off the start thread so the one-minute wait does not delay OnStart
                // returning.
                Task.Run(() =>
                {
                    Thread.Sleep(TimeSpan.FromMinutes(1));

                    if (OnlineClientHelper.IsToRunRecoveryofSFAgent())
                    {
                        LogsManager.Log("Found run on recovery to be true, trying agent re-install");

                        // The recovery file path is this folder plus RecoveryInfo.txt, parsed by
                        // the same routine used for agent update info.
                        string agentRecoveryJobInfoFolderPath = OnlineClientHelper.GetAgentRecoveryJobInfoFolderPath();
                        string agentRecoveryInfoFile = "RecoveryInfo.txt";

                        OnlineClientHelper.ExtractOnlineClientAgentUpdateInfoContent(System.IO.Path.Combine(
                            agentRecoveryJobInfoFolderPath, agentRecoveryInfoFile));
                    }
                }).ContinueWith(task => LogsManager.Log(task.Exception), TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                LogsManager.Log(ex);
            }
        }

        protected override void OnStop()
        {
            try
            {
                LogsManager.Log("OnlineClient Maintenance Service stopped at " + DateTime.Now.GetDisplayableDate() + "\n\n");
            }
            catch (Exception ex)
            {
                LogsManager.Log(ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the container created in InitializeComponent only on explicit disposal.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = SERVICE_NAME;
        }

        #endregion
    }
}
