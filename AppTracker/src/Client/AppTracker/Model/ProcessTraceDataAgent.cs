/*
 * Plain mutable record of one traced process: names, command line, key, IDs, exit status, session
 * and timestamp. It has no behavior or validation, so each property keeps its type's default until
 * assigned.
 */
using System;

namespace CymeNex.AppTrackerLib.Model
{
    public class ProcessTraceDataAgent
    {
        public string ProcessName { get; set; }
        public string CommandLine { get; set; }
        public ulong UniqueProcessKey { get; set; }
        public int ExitStatus { get; set; }
        public int SessionID { get; set; }
        public string ImageFileName { get; set; }
        public string KernelImageFileName { get; set; }
        public int ParentID { get; set; }
        public int ProcessID { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
