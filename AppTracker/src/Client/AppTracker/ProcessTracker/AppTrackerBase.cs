/*
 * Base for process trackers: subclasses implement starting and stopping monitoring, and report
 * each observed start or stop through the Send methods to subscribers.
 */
using CymeNex.AppTrackerLib.Model;
using System;

namespace CymeNex.AppTrackerLib.ProcessTracker
{
    public abstract class AppTrackerBase
    {
        public event EventHandler<ProcessWatchInfo> ProcessStartInfoDataEvent;
        public event EventHandler<ProcessWatchInfo> ProcessStopInfoDataEvent;

        #region send start data
        public void SendStartProcessData(ProcessWatchInfo winfo)
        {
            // With no subscribers this is a no-op; handlers run synchronously on the caller's
            // thread.
            ProcessStartInfoDataEvent?.Invoke(this, winfo);
        }
        #endregion

        #region send stop data
        public void SendStopProcessData(ProcessWatchInfo winfo)
        {
            ProcessStopInfoDataEvent?.Invoke(this, winfo);
        }
        #endregion

        public abstract void StartMonitoring();

        public abstract void StopMonitoring();
    }
}
