/*
 * Data shapes for dashboard and shell settings. SettingsResponse is the object that SettingsHelper
 * reads from the unencrypted "dashboard_settings" local setting. Its nested objects start as empty
 * instances, so a newly constructed response never has a null ShellTarget or
 * ThirdPartyAppUpdateSetting.
 */
using System.Collections.Generic;

namespace CymeNex.Common.Api.ApiResponses
{
    /// <summary>
    /// Dashboard settings that the agent keeps in local storage.
    /// </summary>
    public class SettingsResponse
    {
        public bool EnableManagedShell { get; set; }
        /// <summary>
        /// The initializer only covers construction; if the stored JSON holds an explicit null for
        /// this member, deserialization sets it to null.
        /// </summary>
        public ShellTarget ShellTarget { get; set; } = new ShellTarget();
        public ThirdPartyAppUpdateSetting ThirdPartyAppUpdateSetting { get; set; } = new ThirdPartyAppUpdateSetting();
    }

    public class ShellTarget
    {
        public string User { get; set; }
        public string Domain { get; set; }
    }

    public class ThirdPartyAppUpdateSetting
    {
        public bool Enabled { get; set; }
    }

    public class ShellSettings
    {
        /// <summary>
        /// Unlike the members of SettingsResponse, this list has no initializer, so it is null
        /// unless it was set or deserialized.
        /// </summary>
        public List<AllowedApp> AllowedApps { get; set; }
    }

    public class AllowedApp
    {
        public bool Default { get; set; }
        public string Name { get; set; }
        public string AppLocator { get; set; }
        public BrowserSetting BrowserSetting { get; set; }
        public string AutoLaunchArguments { get; set; }
    }

    public class BrowserSetting
    {
        public string DefaultUrl { get; set; }
        public bool FullScreen { get; set; }
    }
}
