using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace CymeNex.Common.Helpers.CommonUtil
{
    public static class Util
    {
        /// <summary>
        /// SID of the user running the process (the user name where the OS has no SIDs).
        /// </summary>
        public static string GetCurrentUserSIDULevel()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return WindowsIdentity.GetCurrent().User?.Value;
            }
            return Environment.UserName;
        }
    }
}
