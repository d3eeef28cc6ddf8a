/*
 * Returns the running assembly's version as text for logging, or an empty string if reading it
 * throws; a missing version yields null instead.
 */
using CymeNex.Common.Logs;
using System;

namespace OnlineClientMaintenanceService.Helpers
{
    public static class AssemblyInfoHelper
    {
        public static string GetAssemblyVersion()
        {
            try
            {
                return typeof(AssemblyInfoHelper).Assembly.GetName()?.Version?.ToString();
            }
            catch (Exception ex)
            {
                LogsManager.Log(ex);
            }

            return string.Empty;
        }
    }
}
