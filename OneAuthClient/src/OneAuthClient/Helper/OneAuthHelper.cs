/*
 * Works out which SID the OneAuth client acts for and passes request and service ID pairs on to
 * another process. The static constructor computes the SID once and caches it in the shared static
 * UserSID. When the device-based-auth preference is "1" and the logged-in user has no allowed
 * account with a service secret, the SID switches to the system SID and DeviceName may be replaced
 * from preferences. The account and service lookups read UserSID, so GetUserSID must run before
 * them, which the static constructor ensures. Requests go either over the SendTOTPRequest pipe,
 * which is polled for a connection, or as a WM_COPYDATA message to another instance's main window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CymeNex.Common.Helpers.CommonUtil;
using CymeNex.Common.Logs;
using System.Security.Principal;
using CymeNex.Common.Model.OneAuth;
using CymeNex.Common.DataAccess;
using CymeNex.Common.Constants;
using System.Runtime.InteropServices;
using CymeNex.Common.DataAccess.OneAuth;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.Remoting.Messaging;

namespace OneAuthClient.Helper
{
    public class OneAuthHelper
    {
        /// <summary>
        /// Window message ID that SendMessageToUI uses to pass a block of bytes to another
        /// process's window.
        /// </summary>
        public const uint WM_COPYDATA = 0x004A;
        /// <summary>
        /// Shared account record for the current SID; the pages assign it and read UserEmail and
        /// OneAuthAllowed from it, so it stays null until a page loads it.
        /// </summary>
        public static OneAuthAccountInfoDB one_authData = null;

        /// <summary>
        /// Cached SID keyed into every account and service lookup here; after GetUserSID it holds
        /// either the logged-in user's SID or OneIDConstants.SYSTEM_USER_SID.
        /// </summary>
        static string UserSID;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Passes CopyDataStruct by reference so the receiving window gets a pointer to it as
        /// lParam; SendMessage blocks until the target window has handled the message.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, ref CopyDataStruct lParam);

        public static string CurrentUserSID
        {
            get
            {
                // Recomputes only when the cache is null or blank, for example when GetUserSID
                // ended in its catch without finding any SID.
                if (string.IsNullOrWhiteSpace(UserSID))
                {
                    UserSID = GetUserSID();
                }
                return UserSID;
            }
        }

        /// <summary>
        /// Holds the real logged-in user's SID from the last GetUserSID call, even after UserSID
        /// has switched to the system SID.
        /// </summary>
        public static string LoggedInUserSID = string.Empty;
        /// <summary>
        /// Label shown instead of an email when acting as the system SID; the DeviceName preference
        /// replaces it only when that preference is non-blank.
        /// </summary>
        public static string DeviceName = "DeviceSSO";
        static OneAuthHelper()
        {
            // Runs before any member of this class is first used, so UserSID is set and the
            // SendTOTPRequest singleton is started before any send or pipe-state check.
            UserSID = GetUserSID();

            SendTOTPRequest.Instance.Start();
        }

        public static string GetUserSID()
        {
            try
            {
                // Start from the logged-in user and record that SID in LoggedInUserSID before any
                // switch to the system SID.
                UserSID = Util.GetCurrentUserSIDULevel();
                LoggedInUserSID = UserSID;
                var pref = GlobalPrefDataHelper.Get(OneIDConstants.DeviceBasedAuth);
                // Device-based auth counts as on only when the preference exists and its value is
                // exactly "1"; in every other case the user SID is kept.
                if (pref != null && pref.Value.Equals("1"))
                {
                    var isAvilable= IsUserSSOAvilable(UserSID);

                    LogsManager.Log($"IsUserSSOAvilable : {isAvilable}");

                    // A user keeps their own SID only with an allowed account and at least one
                    // service that has a secret; an allowed account whose service secrets are all
                    // blank falls through to the system SID.
                    if (isAvilable)
                    {
                        return UserSID;
                    }

                    UserSID = OneIDConstants.SYSTEM_USER_SID;

                    var deviceName = GlobalPrefDataHelper.Get("DeviceName");
                    if(deviceName!=null && !string.IsNullOrWhiteSpace(deviceName.Value))
                    {
                        DeviceName = deviceName.Value;
                    }
                }


                return UserSID;
            }
            catch (Exception err)
            {
                LogsManager.Log(err, LogType.FILE);

                // On failure, whatever SID was already set is kept; only a blank one is replaced
                // by the process identity's SID, and that value can itself be null.
                if(string.IsNullOrWhiteSpace(UserSID))
                {
                    UserSID = WindowsIdentity.GetCurrent().User?.Value;
                }
            }

            return UserSID;
        }

        /// <summary>
        /// Logs the request and hands it to SendTOTPDataToService; any exception is turned into
        /// false.
        /// </summary>
        public static bool ProcessServiceRequest(string RequestID, string ServiceID)
        {
            try
            {
                LogsManager.Log("Processing TOTP request for " + ServiceID + " with " + RequestID, LogType.INFO);


                return SendTOTPDataToService(RequestID, ServiceID);

            }
            catch (Exception err)
            {
                LogsManager.Log(err, LogType.INFO);
            }


            return false;
        }

        public static bool SendMessageToUI(string RequestID, string ServiceID)
        {
            try
            {
                LogsManager.Log("Try Sending Message to UI Instance with " + RequestID + " and " + ServiceID, LogType.INFO);

                // Keeps the handle of the last process with the agent's name other than this one,
                // in enumeration order; if that process has no main window, the handle is zero.
                Process[] servProc = Process.GetProcessesByName(OnlineClientConstants.OnlineOneAuthAgentName);
                Process currProc = Process.GetCurrentProcess();

                IntPtr uiHandle = IntPtr.Zero;

                foreach (var proc in servProc)
                {
                    if (proc.Id != currProc.Id)
                    {
                        uiHandle = proc.MainWindowHandle;
                    }
                }

                if (uiHandle != IntPtr.Zero)
                {
                    // Message to be sent
                    string message = RequestID + ";" + ServiceID;

                    // The payload is "RequestID;ServiceID", so "abc" and "svc1" become "abc;svc1";
                    // dwData is set to 2 for the receiver to read alongside the data.
                    CopyDataStruct cds = new CopyDataStruct();

                    cds.dwData = new IntPtr(2);
                    // The byte count is the string length plus one for the terminator that
                    // StringToHGlobalAnsi appends; "abc;svc1" gives 9.
                    cds.cbData = message.Length + 1; // Include null terminator
                    cds.lpData = Marshal.StringToHGlobalAnsi(message);

                    // Send the message
                    SendMessage(uiHandle, WM_COPYDATA, IntPtr.Zero, ref cds);
                    // The buffer can be freed straight away because SendMessage returns only after
                    // the receiver has processed WM_COPYDATA.
                    Marshal.FreeHGlobal(cds.lpData);

                    LogsManager.Log($"Sent Message to UI instance. : {cds.cbData}", LogType.INFO);


                    // true means a window was found and the message was sent; the value
                    // SendMessage returns is not examined.
                    return true;
                }
                else
                {
                    LogsManager.Log("Unable to find OneAuth UI client.", LogType.INFO);
                }
            }
            catch (Exception err)
            {
                LogsManager.Log(err, LogType.INFO);
            }

            return false;
        }

        /// <summary>
        /// Parses a query-style string into (request ID, service ID); when nothing matches or an
        /// exception occurs, the result stays ("", "").
        /// </summary>
        public static Tuple<string, string> GetRequestAndServiceID(string data)
        {
            Tuple<string, string> requestAndServiceID = new Tuple<string, string>("", "");
            try
            {
                LogsManager.Log("Fetching request and service id from : " + data, LogType.INFO);

                // Regular expression to match the "t" and "user" parameters
                string pattern = @"t=(\w+)&user=([^&]+)";

                // Create a Regex object and match the input
                System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(data, pattern);

                // t must be word characters, and user runs up to the next '&' or the end of the
                // string; "x?t=ab12&user=svc%201&z=1" yields ("ab12", "svc%201"), with no URL
                // decoding.
                if (match.Success)
                {
                    requestAndServiceID = new Tuple<string, string>(match.Groups[1].Value, match.Groups[2].Value);
                }
            }
            catch (Exception err)
            {
                LogsManager.Log(err, LogType.INFO);
            }

            return requestAndServiceID;
        }

        public static bool SendTOTPDataToService(string RequestID, string ServiceID)
        {
            try
            {
                // A blank request ID is rejected before any pipe work; ServiceID is not checked.
                if (String.IsNullOrWhiteSpace(RequestID))
                {
                    LogsManager.Log("Cannot send totp request to service, as " + RequestID + " is null");
                    return false;
                }


                LogsManager.Log("Sending TOTP detail to service.", LogType.INFO);

                int attempt = 0;

                // Each pass sleeps one second and re-checks; the loop gives up after the fourth
                // sleep, so a pipe that never connects blocks the caller for about four seconds.
                while (SendTOTPRequest.Instance.GetPipeState() != SendTOTPRequest.PipeState.Connected)
                {
                    attempt++;

                    System.Threading.Thread.Sleep(1000);

                    if (attempt > 3)
                    {
                        break;
                    }
                }

                LogsManager.Log($"Pipe Connection State is : {SendTOTPRequest.Instance.GetPipeState()} and attempt count is {attempt}", LogType.INFO);

                // The state is read again because it can change after the loop ends; only a
                // Connected pipe receives the request.
                if (SendTOTPRequest.Instance.GetPipeState() == SendTOTPRequest.PipeState.Connected)
                {
                    SendTOTPRequest.Instance.SendTOTP(RequestID, ServiceID);
                    LogsManager.Log("Sent verify topt request for " + ServiceID, LogType.INFO);
                    return true;
                }
                LogsManager.Log("Pipe is not connected, unable to send topt verify request to server.", LogType.INFO);
            }
            catch (Exception err)
            {
                LogsManager.Log(err, LogType.INFO);
            }

            return false;
        }

        public static void SendFetchServiceList()
        {
            SendTOTPRequest.Instance.SendFetchServiceList();
        }

        /// <summary>
        /// True only when the account for USID exists, OneAuthAllowed is set and some service has a
        /// non-blank Secret; a lookup exception is logged and counts as false.
        /// </summary>
        private static bool IsUserSSOAvilable(string USID)
        {
            try
            {
                var accountData = OneAuthAccountInfoHelper.GetAccountData(USID);

                if (accountData != null && accountData.OneAuthAllowed)
                {
                    // The list is read for the static UserSID, which equals USID when this is
                    // called from GetUserSID.
                    var serviceList = OneAuthServiceInfoHelper.GetServiceList(UserSID);

                    if (serviceList.Count > 0)
                    {
                        LogsManager.Log($"Service count for {USID} is {serviceList.Count}", LogType.INFO);

                        foreach (var service in serviceList)
                        {
                            if (!string.IsNullOrWhiteSpace(service.Secret))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                LogsManager.Log(err);
            }

            return false;
        }

        /// <summary>
        /// Reads the record for the cached UserSID, so after a switch it returns the system SID's
        /// record; an exception yields null.
        /// </summary>
        public static OneAuthAccountInfoDB GetOneAUthInfoForCurrentUser()
        {
            try
            {

                LogsManager.Log("Getting one_auth info for " + UserSID);
                return OneAuthAccountInfoHelper.GetAccountData(UserSID);

            }
            catch (Exception err)
            {
                LogsManager.Log(err);
            }

            return null;

        }

        /// <summary>
        /// Uses the same UserSID key; an exception yields an empty list rather than null, so
        /// callers can loop over the result directly.
        /// </summary>
        public static List<OneAuthServiceInfoDB> GetOneAUthServicesForCurrentUser()
        {
            try
            {

                LogsManager.Log("Getting one_auth services for " + UserSID);
                return OneAuthServiceInfoHelper.GetServiceList(UserSID);

            }
            catch (Exception err)
            {
                LogsManager.Log(err);
            }

            return new List<OneAuthServiceInfoDB>();
        }
    }
}
