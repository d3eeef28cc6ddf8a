using CymeNex.Common.Api.ApiResponses;

namespace CymeNex.Common.Helpers
{
    public static class SettingsHelper
    {
        internal const string DashboardSettingsKey = "dashboard_settings";

        /// <summary>
        /// The dashboard settings that the agent keeps in local storage; null when there are none.
        /// </summary>
        public static SettingsResponse GetSettingsFromLocalStorageEx()
        {
            return LocalSettingsHelper.GetSetting<SettingsResponse>(DashboardSettingsKey, false).Item2;
        }
    }
}
