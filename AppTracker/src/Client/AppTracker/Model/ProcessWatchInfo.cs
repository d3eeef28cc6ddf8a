/*
 * Pairs an executable name with an untyped payload that readers must cast back.
 */
using System;

namespace CymeNex.AppTrackerLib.Model
{
    public class ProcessWatchInfo
    {
        public ProcessWatchInfo()
        {
            
        }
        public String ExeName { get; set; }

        public Object DataObj { get; set; }
    }
}
