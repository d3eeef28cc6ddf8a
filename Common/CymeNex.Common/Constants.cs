namespace CymeNex.Common.Constants
{
    public static class OneIDConstants
    {
        /// <summary>
        /// The preference that turns on device-based authentication ("1").
        /// </summary>
        public const string DeviceBasedAuth = "DeviceBasedAuth";
        public const string SYSTEM_USER_SID = "S-1-5-18";
    }

    public static class OnlineClientConstants
    {
        /// <summary>
        /// The OneAuth client's process name.
        /// </summary>
        public const string OnlineOneAuthAgentName = "OneIDAuthenticator";
    }
}
