/*
 * Defines the JSON and data-contract shapes for block lists and allow lists of Win32 executables.
 * Each list keeps separate collections by source (Ixvator, system, dashboard, JSON config,
 * unknown), each with its own timestamp, plus an overall LastUpdated. Win32App describes one
 * executable entry. Its path is stored raw and expanded only when it is read, so serialized data
 * keeps the unexpanded form while callers get a usable path.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace OnlineClientWorker
{
    /// <summary>
    /// Block-list container. It has no initializers, so after plain construction every list is null
    /// and every timestamp is DateTime.MinValue until they are set or deserialized.
    /// </summary>
    public class Blacklist
    {
        public Blacklist()
        {
        }

        [DataMember]
        [JsonProperty(PropertyName = "IxvatorApps")]
        public List<Win32App> IxvatorApps { get; set; }

        [DataMember]
        [JsonProperty(PropertyName = "IxvatorAppsLastUpdated")]
        public DateTime IxvatorAppsLastUpdated { get; set; }

        [DataMember]
        [JsonProperty(PropertyName = "SystemApps")]
        public List<Win32App> SystemApps { get; set; }

        [DataMember]
        [JsonProperty(PropertyName = "SystemAppsLastUpdated")]
        public DateTime SystemAppsLastUpdated { get; set; }

        [DataMember]
        [JsonProperty(PropertyName = "UserBlockedAppsFromDashboard")]
        public List<Win32App> UserBlockedAppsFromDashboard { get; set; }

        [DataMember]
        [JsonProperty(PropertyName = "UserBlockedAppsFromDashboardLastUpdated")]
        public DateTime UserBlockedAppsFromDashboardLastUpdated { get; set; }

        [DataMember]
        [JsonProperty(PropertyName = "UserBlockedAppsFromJsonConfig")]
        public List<Win32App> UserBlockedAppsFromJsonConfig { get; set; }

        [DataMember]
        [JsonProperty(PropertyName = "UserBlockedAppsFromJsonConfigLastUpdated")]
        public DateTime UserBlockedAppsFromJsonConfigLastUpdated { get; set; }

        [DataMember]
        [JsonProperty(PropertyName = "UnknownApps")]
        public List<Win32App> UnknownApps { get; set; }

        [DataMember]
        [JsonProperty(PropertyName = "UnknownAppsLastUpdated")]
        public DateTime UnknownAppsLastUpdated { get; set; }

        /// <summary>
        /// Overall timestamp, kept apart from the per-source stamps; nothing in this class keeps it
        /// in step with them.
        /// </summary>
        [DataMember]
        [JsonProperty(PropertyName = "LastUpdated")]
        public DateTime LastUpdated { get; set; }
    }

    /// <summary>
    /// Allow-list counterpart of Blacklist with "UserAllowed..." keys instead of "UserBlocked...".
    /// Unlike Blacklist, every timestamp starts at construction time, and a value present in the
    /// JSON overwrites it.
    /// </summary>
    public class Whitelist
    {
        [DataMember]
        [JsonProperty(PropertyName = "IxvatorApps")]
        public List<Win32App> IxvatorApps { get; set; }

        /// <summary>
        /// DateTime.Now already has Kind Local, so ToLocalTime returns it unchanged and the default
        /// is simply the local time of construction. The lists beside these stamps still start
        /// null.
        /// </summary>
        [DataMember]
        [JsonProperty(PropertyName = "IxvatorAppsLastUpdated")]
        public DateTime IxvatorAppsLastUpdated { get; set; } = DateTime.Now.ToLocalTime();

        [DataMember]
        [JsonProperty(PropertyName = "SystemApps")]
        public List<Win32App> SystemApps { get; set; }

        [DataMember]
        [JsonProperty(PropertyName = "SystemAppsLastUpdated")]
        public DateTime SystemAppsLastUpdated { get; set; } = DateTime.Now.ToLocalTime();

        [DataMember]
        [JsonProperty(PropertyName = "UserAllowedAppsFromDashboard")]
        public List<Win32App> UserAllowedAppsFromDashboard { get; set; }

        [DataMember]
        [JsonProperty(PropertyName = "UserAllowedAppsFromDashboardLastUpdated")]
        public DateTime UserAllowedAppsFromDashboardLastUpdated { get; set; } = DateTime.Now.ToLocalTime();

        [DataMember]
        [JsonProperty(PropertyName = "UserAllowedAppsFromJsonConfig")]
        public List<Win32App> UserAllowedAppsFromJsonConfig { get; set; }

        [DataMember]
        [JsonProperty(PropertyName = "UserAllowedAppsFromJsonConfigLastUpdated")]
        public DateTime UserAllowedAppsFromJsonConfigLastUpdated { get; set; } = DateTime.Now.ToLocalTime();

        [DataMember]
        [JsonProperty(PropertyName = "UnknownApps")]
        public List<Win32App> UnknownApps { get; set; }

        [DataMember]
        [JsonProperty(PropertyName = "UnknownAppsLastUpdated")]
        public DateTime UnknownAppsLastUpdated { get; set; } = DateTime.Now.ToLocalTime();

        [DataMember]
        [JsonProperty(PropertyName = "LastUpdated")]
        public DateTime LastUpdated { get; set; } = DateTime.Now.ToLocalTime();
    }

    /// <summary>
    /// With [DataContract], both DataContractSerializer and Json.NET switch to opt-in mode. Only
    /// members marked [DataMember] or [JsonProperty] are written, so the public ExePath property
    /// and the four Is* flags are never serialized.
    /// </summary>
    [DataContract]
    public class Win32App
    {
        [DataMember]
        [JsonProperty(PropertyName = "Default")]
        public bool Default { get; set; }

        [DataMember]
        [JsonProperty(PropertyName = "ExeFolder")]
        public string ExeFolder { get; set; } = string.Empty;

        [DataMember]
        [JsonProperty(PropertyName = "ExeName")]
        public string ExeName { get; set; } = string.Empty;

        [DataMember]
        [JsonProperty(PropertyName = "ExeNameWithoutExtension")]
        public string ExeNameWithoutExtension { get; set; } = string.Empty;

        /// <summary>
        /// The private backing field carries the "ExePath" name, so serialized data stores and
        /// round-trips the raw, unexpanded path.
        /// </summary>
        [DataMember]
        [JsonProperty(PropertyName = "ExePath")]
        private string _ExePath = string.Empty;

        public string ExePath
        {
            get
            {
                // Expansion happens only when the raw text contains the program-files variable
                // token. Environment.ExpandEnvironmentVariables then replaces every %NAME% token
                // it recognises, not just that one. Paths without the token are returned verbatim,
                // even if they contain other variables.
                if (_ExePath.Contains(Constants.Win32EXEProgramFilesPathVariable) == true)
                {
                    return Environment.ExpandEnvironmentVariables(_ExePath);
                }
                else
                {
                    return _ExePath;
                }
            }
            set
            {
                _ExePath = value;
            }
        }

        [DataMember]
        [JsonProperty(PropertyName = "ActiveWindow")]
        public bool ActiveWindow { get; set; }

        [DataMember]
        [JsonProperty(PropertyName = "RemoveFromListIfPresent")]
        public bool RemoveFromListIfPresent { get; set; }

        [DataMember]
        [JsonProperty(PropertyName = "AppName")]
        public string AppName { get; set; } = string.Empty;

        [DataMember]
        [JsonProperty(PropertyName = "PublisherName")]
        public string PublisherName { get; set; } = string.Empty;

        [DataMember]
        [JsonProperty(PropertyName = "AppTitle")]
        public string AppTitle { get; set; } = string.Empty;

        /// <summary>
        /// Runtime-only source markers. They are not serialized, so after deserialization they read
        /// false until code sets them.
        /// </summary>
        public bool IsIxvatorApp { get; set; }
        public bool IsUserAppFromDashboard { get; set; }
        public bool IsUserAppFromJson { get; set; }
        public bool IsSystemApp { get; set; }

        public Win32App()
        {
        }
    }
}
