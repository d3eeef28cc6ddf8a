/*
 * Polls the machine's process list once a second and compares each snapshot with the previous one
 * by process ID. It raises the base class's start event for IDs that appeared and its stop event
 * for IDs that vanished. Main attaches printers to both events and runs until Ctrl+C.
 * StartMonitoring must take the first snapshot before the timer starts. Poll runs on timer threads
 * and replaces the stored snapshot on each tick.
 */
using CymeNex.AppTrackerLib.Model;
using CymeNex.AppTrackerLib.ProcessTracker;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace AppTrackerExample
{
    /// <summary>
    /// Example caller of the AppTracker library: a tracker that compares the process list once a second.
    /// </summary>
    public class PollingAppTracker : AppTrackerBase
    {
        private Timer _timer;
        /// <summary>
        /// The last snapshot, keyed by process ID, which Poll diffs against and then replaces. If
        /// an ID ends and is reused between two polls, it counts as the same process and raises no
        /// events.
        /// </summary>
        private Dictionary<int, ProcessTraceDataAgent> _known = new Dictionary<int, ProcessTraceDataAgent>();

        public override void StartMonitoring()
        {
            // Sets the baseline first; without it, the first Poll would report every running
            // process as started.
            _known = Snapshot();
            // The first tick comes after one second, then one every second; no state is passed,
            // since Poll reads the fields.
            _timer = new Timer(_ => Poll(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }

        public override void StopMonitoring()
        {
            // The null-conditional makes stopping before starting, or stopping twice, do nothing.
            // A callback that is already running may still finish.
            _timer?.Dispose();
            _timer = null;
        }

        private void Poll()
        {
            var current = Snapshot();
            // Finds IDs present now but absent before. For example, last {4, 10} and now {4, 12}
            // reports 12 as started here and 10 as stopped below.
            foreach (var started in current.Where(p => !_known.ContainsKey(p.Key)))
            {
                SendStartProcessData(new ProcessWatchInfo { ExeName = started.Value.ProcessName, DataObj = started.Value });
            }
            foreach (var stopped in _known.Where(p => !current.ContainsKey(p.Key)))
            {
                // The stored time is from when the process was last seen. It is overwritten to
                // approximate the stop time, at most one interval late.
                stopped.Value.Timestamp = DateTime.Now;
                SendStopProcessData(new ProcessWatchInfo { ExeName = stopped.Value.ProcessName, DataObj = stopped.Value });
            }
            // Swaps only after both diffs, because each diff needs both the old map and the new
            // one.
            _known = current;
        }

        private static Dictionary<int, ProcessTraceDataAgent> Snapshot()
        {
            var result = new Dictionary<int, ProcessTraceDataAgent>();
            foreach (var process in Process.GetProcesses())
            {
                // Each Process object holds a handle, so it is disposed once its values have been
                // copied into the agent.
                using (process)
                {
                    try
                    {
                        // Reading a process that has already exited throws
                        // InvalidOperationException. That process is skipped here, and it shows up
                        // as stopped on the next poll if it was known.
                        result[process.Id] = new ProcessTraceDataAgent
                        {
                            ProcessID = process.Id,
                            ProcessName = process.ProcessName,
                            SessionID = process.SessionId,
                            Timestamp = DateTime.Now
                        };
                    }
                    catch (InvalidOperationException)
                    {
                        // The process ended while it was read
                    }
                }
            }
            return result;
        }
    }

    public static class Program
    {
        public static void Main()
        {
            var tracker = new PollingAppTracker();
            // Both handlers run on timer threads, not on Main's thread.
            tracker.ProcessStartInfoDataEvent += (s, info) => Print("started", info);
            tracker.ProcessStopInfoDataEvent += (s, info) => Print("stopped", info);
            tracker.StartMonitoring();

            var stop = new ManualResetEventSlim();
            // Cancelling the event keeps the process alive, so Main can call StopMonitoring
            // instead of being terminated.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            Console.WriteLine("Tracking processes; press Ctrl+C to stop.");
            stop.Wait();
            tracker.StopMonitoring();
        }

        private static void Print(string what, ProcessWatchInfo info)
        {
            var data = info.DataObj as ProcessTraceDataAgent;
            // The cast uses as, so a payload that is not an agent prints an empty time and pid
            // instead of throwing.
            Console.WriteLine($"{data?.Timestamp:HH:mm:ss} {what}: {info.ExeName} (pid {data?.ProcessID})");
        }
    }
}
