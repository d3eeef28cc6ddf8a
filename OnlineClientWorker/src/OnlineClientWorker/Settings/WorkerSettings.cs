using CymeNex.Common.Api.ApiResponses;
using System;
using System.Collections.Generic;

namespace OnlineClientWorker
{
    public enum ShellStatus
    {
        UnknownStatus,
        ShellIsEnabled,
        ShellIsDisabled,
        ShellIsEnabledForCurrentUser
    }

    /// <summary>
    /// The worker's settings: the allow and block lists and the state of the shell and its user.
    /// </summary>
    public class WorkerSettings
    {
        /// <summary>
        /// Process-wide shared instance. The setter lets it be replaced as a whole, e.g. by
        /// settings read from a file.
        /// </summary>
        public static WorkerSettings Instance { get; set; } = new WorkerSettings();

        private Whitelist _whitelist = new Whitelist();
        public Whitelist Whitelist
        {
            get => _whitelist;
            // Assigning null, including a JSON null, stores an empty Whitelist, so readers never
            // see null.
            set => _whitelist = value ?? new Whitelist();
        }

        private Blacklist _blacklist = new Blacklist();
        public Blacklist Blacklist
        {
            get => _blacklist;
            set => _blacklist = value ?? new Blacklist();
        }

        public bool MaintainHistory { get; set; }
        public int MaintainHistoryDays { get; set; }
        public DateTime LastUpdated { get; set; }
        public ShellSettings ShellSettings { get; set; }
        public bool IsShellEnabled { get; set; }

        /// <summary>
        /// The logged-on user as the worker's extension reports it: DOMAIN\user.
        /// </summary>
        public string LoggedOnUser { get; set; }
        public string LoggedOnUserWithDomain => LoggedOnUser;
        /// <summary>
        /// Unlike the lists above, this can be set to null, so callers check for null before use.
        /// </summary>
        public List<string> LoggedOffUsersList { get; set; } = new List<string>();
    }

    /// <summary>
    /// The part of the worker's settings that is saved in local storage and restored at the next start.
    /// </summary>
    public class WorkerSettingsSaver
    {
        public bool IsShellEnabled { get; set; }
        public Whitelist Whitelist { get; set; } = new Whitelist();
        public Blacklist Blacklist { get; set; } = new Blacklist();
        public bool MaintainHistory { get; set; }
        public int MaintainHistoryDays { get; set; }
        public List<string> LoggedOffUsersList { get; set; }
        public string LoggedOnUser { get; set; }
        public string LoggedOnUserWithDomain { get; set; }
    }
}
