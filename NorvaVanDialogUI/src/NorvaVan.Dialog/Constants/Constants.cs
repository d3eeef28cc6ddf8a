/*
 * Names the dialogs the dialog app can show, and the strings it records as the button the user
 * chose.
 */
namespace NorvaVan.Dialog.Constants
{
    /// <summary>
    /// The members have no explicit values, so reordering or inserting one changes the numbers that
    /// existing data holds.
    /// </summary>
    public enum DialogTypeEnum
    {
        TestkiosCard,
        VProWifiConnect,
        BitLockerPinEntry,
        OSUpgradeAlert,
        DACRuntimeAlert
    }

    /// <summary>
    /// The answers that the dialog app writes as the clicked button.
    /// </summary>
    public static class GenericConstants
    {
        public const string CROSS_BUTTON_CLOSE = "CROSS_BUTTON_CLOSE";
        public const string APP_TIMEOUT = "APP_TIMEOUT";
        /// <summary>
        /// This value and the three below drop the _BUTTON suffix of their constant names. Compare
        /// against the constant, never against its name.
        /// </summary>
        public const string VPRO_WIFI_INFO_SUBMIT_BUTTON = "VPRO_WIFI_INFO_SUBMIT";
        public const string VPRO_WIFI_INFO_DECLINE_BUTTON = "VPRO_WIFI_INFO_DECLINE";
        public const string BITLOCKER_ENCRYPT_SUBMIT_BUTTON = "BITLOCKER_ENCRYPT";
        public const string BITLOCKER_LATER_DECLINE_BUTTON = "BITLOCKER_LATER";
        public const string OSUPGRADE_CLOSE = "OSUPGRADE_CLOSE";
        public const string OSUPGRADE_INSTALL_LATER = "OSUPGRADE_INSTALL_LATER";
    }
}
