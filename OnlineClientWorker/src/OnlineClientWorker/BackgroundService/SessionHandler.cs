/*
 * Runs the host as a Windows service and turns session logon and logoff notifications into two
 * static events. Other code can subscribe to these events without holding a reference to the
 * service instance. The constructor opts in to pause/continue, shutdown, session-change and power
 * notifications. Each lifecycle override only logs and then calls the base WindowsServiceLifetime
 * behaviour. Session changes arrive in OnSessionChange, which picks the matching event, raises it
 * through a wrapper that logs and swallows handler exceptions, and then calls the base handler.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.ServiceProcess;

namespace OnlineClientWorker
{
    public class SessionHandler : WindowsServiceLifetime
    {
        /// <summary>
        /// Static, so subscribers can attach without the service instance; the sender passed to
        /// handlers is always null.
        /// </summary>
        public static event EventHandler<SessionChangeDescription> UserLogon;
        public static event EventHandler<SessionChangeDescription> UserLogoff;

        public SessionHandler(
            IHostEnvironment environment,
            IHostApplicationLifetime applicationLifetime,
            ILoggerFactory loggerFactory,
            IOptions<HostOptions> optionsAccessor) : base(environment, applicationLifetime, loggerFactory, optionsAccessor)
        {
            base.CanPauseAndContinue = true;
            base.CanShutdown = true;
            // Without these flags the service control manager delivers no session-change or power
            // notifications, so OnSessionChange would never run and neither event would fire.
            this.CanHandleSessionChangeEvent = true;
            this.CanHandlePowerEvent = true;

            WorkerLogger.LogInfo("Initialize Windows Session Handler");
        }

        /// <summary>
        /// A throwing subscriber is logged instead of propagating into the service callback;
        /// because a multicast invoke stops at the first exception, handlers after it are skipped
        /// for that logon.
        /// </summary>
        private static void InvokeUserLogon(SessionChangeDescription changeDescription)
        {
            try
            {
                WorkerLogger.LogInfo("Invoking UserLogon event");
                // With no subscribers the null-conditional invoke does nothing, yet "Invoked" is
                // still logged.
                UserLogon?.Invoke(null, changeDescription);
                WorkerLogger.LogInfo("Invoked UserLogon event");
            }
            catch (Exception e)
            {
                WorkerLogger.LogException(e);
            }
        }

        private static void InvokeUserLogoff(SessionChangeDescription changeDescription)
        {
            try
            {
                WorkerLogger.LogInfo("Invoking UserLogoff event");
                UserLogoff?.Invoke(null, changeDescription);
                WorkerLogger.LogInfo("Invoked UserLogoff event");
            }
            catch (Exception e)
            {
                WorkerLogger.LogException(e);
            }            
        }

        protected override void OnStart(string[] args)
        {
            WorkerLogger.LogInfo("OnStart");
            base.OnStart(args);
        }

        protected override void OnPause()
        {
            WorkerLogger.LogInfo("OnPause");
            base.OnPause();
        }
        protected override void OnContinue()
        {
            WorkerLogger.LogInfo("OnContinue");
            base.OnContinue();
        }

        protected override void OnShutdown()
        {
            WorkerLogger.LogInfo("OnShutdown");
            base.OnShutdown();
        }

        /// <summary>
        /// Only SessionLogon and SessionLogoff raise events; lock, unlock, remote connect and every
        /// other reason go straight to the base handler.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            if (changeDescription.Reason == SessionChangeReason.SessionLogon)
            {
                WorkerLogger.LogInfo($"User Logon");
                InvokeUserLogon(changeDescription);
            }
            else if (changeDescription.Reason == SessionChangeReason.SessionLogoff)
            {
                WorkerLogger.LogInfo($"User Logoff");
                InvokeUserLogoff(changeDescription);
            }
            // Runs after any event has been raised, for every reason.
            base.OnSessionChange(changeDescription);
        }

        protected override void OnCustomCommand(int command)
        {
            WorkerLogger.LogInfo("OnCustomCommand");
            base.OnCustomCommand(command);
        }
    }
}
