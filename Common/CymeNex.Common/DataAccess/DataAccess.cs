using CymeNex.Common.Helpers;
using CymeNex.Common.Model.OneAuth;
using System.Collections.Generic;

namespace CymeNex.Common.DataAccess
{
    public class GlobalPref
    {
        public string Value { get; set; }
    }

    /// <summary>
    /// The agent's global preferences, kept in local storage as one encrypted map of key to value.
    /// </summary>
    public static class GlobalPrefDataHelper
    {
        internal const string SettingKey = "global_prefs";

        public static GlobalPref Get(string key)
        {
            var prefs = LocalSettingsHelper.GetSetting<Dictionary<string, string>>(SettingKey, true).Item2;
            return prefs != null && prefs.TryGetValue(key, out string value) ? new GlobalPref { Value = value } : null;
        }
    }
}

namespace CymeNex.Common.DataAccess.OneAuth
{
    /// <summary>
    /// The OneAuth accounts that the agent keeps in local storage: one encrypted map of user SID to account.
    /// </summary>
    public static class OneAuthAccountInfoHelper
    {
        internal const string SettingKey = "oneauth_accounts";

        public static OneAuthAccountInfoDB GetAccountData(string sid)
        {
            var accounts = LocalSettingsHelper.GetSetting<Dictionary<string, OneAuthAccountInfoDB>>(SettingKey, true).Item2;
            return sid != null && accounts != null && accounts.TryGetValue(sid, out OneAuthAccountInfoDB account) ? account : null;
        }
    }

    /// <summary>
    /// The OneAuth services that the agent keeps in local storage: one encrypted map of user SID to service list.
    /// </summary>
    public static class OneAuthServiceInfoHelper
    {
        internal const string SettingKey = "oneauth_services";

        public static List<OneAuthServiceInfoDB> GetServiceList(string sid)
        {
            var services = LocalSettingsHelper.GetSetting<Dictionary<string, List<OneAuthServiceInfoDB>>>(SettingKey, true).Item2;
            return sid != null && services != null && services.TryGetValue(sid, out List<OneAuthServiceInfoDB> list) && list != null
                ? list : new List<OneAuthServiceInfoDB>();
        }
    }
}
