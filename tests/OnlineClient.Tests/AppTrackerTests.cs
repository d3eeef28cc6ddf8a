using AppTrackerExample;
using CymeNex.AppTrackerLib.Model;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace OnlineClient.Tests
{
    public class AppTrackerTests
    {
        [Fact]
        public void SubscriberReceivesStartAndStopOfAProcess()
        {
            var started = new ConcurrentBag<ProcessWatchInfo>();
            var stopped = new ConcurrentBag<ProcessWatchInfo>();
            var tracker = new PollingAppTracker();
            tracker.ProcessStartInfoDataEvent += (s, info) => started.Add(info);
            tracker.ProcessStopInfoDataEvent += (s, info) => stopped.Add(info);
            tracker.StartMonitoring();

            using var process = Process.Start("sleep", "2");
            int pid = process.Id;
            process.WaitForExit();
            Thread.Sleep(2500);
            tracker.StopMonitoring();

            Assert.Contains(started, i => ((ProcessTraceDataAgent)i.DataObj).ProcessID == pid && i.ExeName == "sleep");
            Assert.Contains(stopped, i => ((ProcessTraceDataAgent)i.DataObj).ProcessID == pid);
        }
    }
}
