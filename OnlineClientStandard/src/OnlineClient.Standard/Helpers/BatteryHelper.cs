using System;
using NorvaVan.Bamboo.Logs;
using Windows.System.Power;

namespace OnlineClient.Standard.Helpers
{
    public static class BatteryHelper
    {
        /// <summary>
        /// It determines whether Battery Saver is ON or OFF
        /// </summary>
        /// <returns>
        /// true = if battery saver is ON
        /// false = if battery saver is OFF
        /// </returns>
        public static bool CheckIfBatterySaverIsON()
        {
            try
            {
                Bamboo.LogInfo("Checking battery saver status");
                var energySaverStatus = PowerManager.EnergySaverStatus;
                Bamboo.LogInfo($"Battery saver status is {energySaverStatus}");
                return energySaverStatus == EnergySaverStatus.On;
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }

            // Any failure reading the power status is logged and reported as false, so callers
            // cannot tell "saver off" from "status unknown".
            return false;
        }
    }
}
