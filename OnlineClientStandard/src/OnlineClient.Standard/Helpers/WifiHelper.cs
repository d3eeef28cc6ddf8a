/*
 * Gathers Wi-Fi details on Windows by two routes: the WinRT WiFiAdapter API, which lists networks
 * from each adapter's network report, and the netsh tool, whose text output is parsed with regular
 * expressions for the connected SSID and signal. GetConnectedWifiNetwork and
 * GetAvailableWifiNetworksNames both build on GetAvailableWifiNetworks.
 * GetActiveWifiNetworkDetails pairs a System.Net interface's MAC address with the SSID and bars
 * from netsh. No state is shared between calls, and every public method logs through Bamboo and
 * catches exceptions, returning an empty list, null or a default tuple instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NorvaVan.Bamboo.Logs;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Windows.Devices.Enumeration;
using Windows.Devices.WiFi;

namespace OnlineClient.Standard.Helpers
{
    public static class WifiHelper
    {
        /// <summary>
        /// Retrieves information about all available wifi networks
        /// </summary>
        /// <returns>A list containing information about all available wifi networks</returns>
        public static async Task<List<WifiInfo>> GetAvailableWifiNetworks()
        {
            // The list is created before the try so the catch path can still return it. An
            // exception partway through yields the networks gathered so far rather than an empty
            // list.
            var availableWifiNetworks = new List<WifiInfo>();
            try
            {
                Bamboo.LogInfo("Get available wifi networks");
                var adapters = await WiFiAdapter.FindAllAdaptersAsync();
                // A null result or an empty adapter list returns the empty list without error.
                if (adapters == null || !adapters.Any())
                {
                    Bamboo.LogInfo("No wifi adapters found");
                    return availableWifiNetworks;
                }

                Bamboo.LogInfo($"Total wifi adapters found : {adapters.Count}");

                foreach (WiFiAdapter wiFiAdapter in adapters)
                {
                    // Speed is looked up once per adapter through NetworkHelper and copied onto
                    // every network that adapter reports. It stays 0 when no matching interface is
                    // found.
                    long speed = 0;

                    if (wiFiAdapter.NetworkAdapter is not null)
                    {
                        var networkInterface = NetworkHelper.GetNetworkInterfaceById(wiFiAdapter.NetworkAdapter.NetworkAdapterId);

                        if (networkInterface is not null)
                            speed = networkInterface.Speed;
                    }

                    // Reads the adapter's current NetworkReport; no scan is requested here.
                    foreach (var availableWifiNetwork in wiFiAdapter.NetworkReport.AvailableNetworks)
                    {
                        // One entry is added per reported network, each with its own BSSID, so an
                        // SSID broadcast by several access points appears several times.
                        availableWifiNetworks.Add(new()
                        {
                            Name = availableWifiNetwork.Ssid,
                            MACAddress = availableWifiNetwork.Bssid,
                            SignalBars = availableWifiNetwork.SignalBars,
                            SignalStrengthInDecibelMilliwatts = availableWifiNetwork.NetworkRssiInDecibelMilliwatts,
                            ChannelCenterFrequencyInKilohertz = availableWifiNetwork.ChannelCenterFrequencyInKilohertz,
                            Uptime = availableWifiNetwork.Uptime,
                            SpeedInBitsPerSecond = speed
                        });
                    }
                }

                return availableWifiNetworks;
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }

            return availableWifiNetworks;
        }

        /// <summary>
        /// Returns the connected SSID and a bar count from 0 to 5 by parsing netsh output, or
        /// (null, 0) when not connected or on failure.
        /// </summary>
        public static (string ssid, int signalBars) GetWifiNameAndSignalBars()
        {
            try
            {
                // RunCommand returns null on failure; the regex call below then throws and the
                // catch yields (null, 0).
                string rawResult = RunCommand("netsh", "wlan show interfaces");

                // A line starting with 'State : connected' (case-insensitive, with multiline
                // anchors) must be present before the SSID and signal are parsed.
                if (Regex.IsMatch(rawResult, @"^\s*State\s*:\s*connected", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    // Because ^ allows only whitespace before SSID, a 'BSSID' line cannot match,
                    // and the first 'SSID' line wins. The capture can include a trailing carriage
                    // return, which Trim removes.
                    var ssidMatch = Regex.Match(rawResult, @"^\s*SSID\s*:\s*(.+)$", RegexOptions.Multiline);
                    string ssid = ssidMatch.Success ? ssidMatch.Groups[1].Value.Trim() : "Unknown";

                    // Only the digits before '%' are captured. A missing signal line gives -1,
                    // which GetSignalBars maps to 0 bars.
                    var signalMatch = Regex.Match(rawResult, @"^\s*Signal\s*:\s*(\d+)%", RegexOptions.Multiline);
                    int signalPercent = signalMatch.Success ? int.Parse(signalMatch.Groups[1].Value) : -1;
                    int signalBars = GetSignalBars(signalPercent);

                    Bamboo.LogInfo($"Connected to Wi-Fi: {ssid}");
                    Bamboo.LogInfo($"Signal Strength: {signalPercent}% ({signalBars} bars)");

                    return (ssid, signalBars);
                }
                else
                {
                    Bamboo.LogInfo("Not connected to a Wi-Fi network.");
                }
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }

            return (null, 0);
        }

        /// <summary>
        /// Maps a percentage to bars in 20-point steps: 65 reaches the &gt;= 60 branch and gives 4,
        /// 100 gives 5, 1 to 19 gives 1, and 0 or any negative value gives 0.
        /// </summary>
        private static int GetSignalBars(int percent)
        {
            if (percent >= 80) return 5;
            if (percent >= 60) return 4;
            if (percent >= 40) return 3;
            if (percent >= 20) return 2;
            if (percent >= 1) return 1;
            return 0;
        }

        /// <summary>
        /// Starts the process with no window and no shell and returns its whole standard output, or
        /// null if starting or reading it throws.
        /// </summary>
        private static string RunCommand(string fileName, string arguments)
        {
            try
            {
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var process = Process.Start(processStartInfo))
                {
                    // ReadToEnd blocks until the process closes its output, so this waits for the
                    // command to finish writing.
                    return process.StandardOutput.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }

            return null;
        }

        /// <summary>
        /// Returns details for the first interface that is up, is 802.11 wireless and has a
        /// gateway. It returns null if none qualifies or an exception occurs.
        /// </summary>
        public static WifiInfo GetActiveWifiNetworkDetails()
        {
            try
            {
                Bamboo.LogInfo("Getting the active internet mac address");
                var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

                foreach (var networkInterface in networkInterfaces)
                {
                    if (networkInterface.OperationalStatus == OperationalStatus.Up
                        && networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
                        && networkInterface.GetIPProperties().GatewayAddresses.Any())
                    {
                        // Each address byte becomes two uppercase hex digits joined by colons, so
                        // a six-byte address gives a 17-character string.
                        string mac = string.Join(":", networkInterface.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
                        var wifiInfo = new WifiInfo();
                        wifiInfo.MACAddress = mac;
                        // Name and bars come from the netsh report rather than from this
                        // interface. Name is null and bars are 0 when netsh reports no connection.
                        var (name, signalBars) = GetWifiNameAndSignalBars();
                        wifiInfo.Name = name;
                        // The cast loses nothing because the tuple only ever carries 0 to 5.
                        wifiInfo.SignalBars = (byte)signalBars;
                        Bamboo.LogInfo($"Active Interface: '{wifiInfo.Name}'");
                        Bamboo.LogInfo($"Signal Bars '{wifiInfo.SignalBars}'");
                        Bamboo.LogInfo($"MAC Address: '{wifiInfo.MACAddress}'");
                        return wifiInfo;
                    }
                }
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }

            // This is reached both when no interface qualifies and after a caught exception.
            Bamboo.LogInfo("No active internet connection found.");

            return null;
        }

        /// <summary>
        /// Retrieves the information about the connected wifi network
        /// </summary>
        /// <returns>
        /// An instance of WifiInfo, containing the details about the connected wifi network if the PC is connected to one,
        /// null otherwise
        /// </returns>
        public static async Task<WifiInfo> GetConnectedWifiNetwork()
        {
            try
            {
                Bamboo.LogInfo("Get connected Wifi network");

                // Only the first Wi-Fi device found is checked. Its connected profile name is then
                // matched against the SSIDs returned by GetAvailableWifiNetworks.
                var findAllAdaptersResult = await DeviceInformation.FindAllAsync(WiFiAdapter.GetDeviceSelector());
                if (findAllAdaptersResult.Count >= 1)
                {
                    string profileName = (await (await WiFiAdapter.FromIdAsync(findAllAdaptersResult[0].Id))
                        .NetworkAdapter.GetConnectedProfileAsync())
                        ?.ProfileName;
                    // A missing profile or a blank name returns null before the available networks
                    // are listed.
                    if (string.IsNullOrWhiteSpace(profileName))
                    {
                        Bamboo.LogInfo("Not connected to Wifi as connected profile name is either NULL or Empty");
                        return null;
                    }

                    // The profile name must equal an SSID exactly. When several BSSIDs share that
                    // SSID, the first one listed is returned; if none matches, the error below is
                    // logged and null is returned.
                    var connectedWifiNetwork = (await GetAvailableWifiNetworks())?.FirstOrDefault(x => x.Name == profileName);
                    if (connectedWifiNetwork is not null)
                        return connectedWifiNetwork;

                    Bamboo.LogError($"Unable to get connected Wifi Info - {profileName} from available networks");
                }
                else
                {
                    Bamboo.LogInfo("No connected wifi network found");
                }
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }

            return null;
        }

        /// <summary>
        /// Retrieves names of all available wifi networks
        /// </summary>
        /// <returns>A list of strings containing the name of all available networks</returns>
        public static async Task<List<string>> GetAvailableWifiNetworksNames()
        {
            var availableWifiNetworksNames = new List<string>();

            try
            {
                Bamboo.LogInfo("Get available wifi network names");

                var availableWifiNetworks = await WifiHelper.GetAvailableWifiNetworks();
                if (availableWifiNetworks is not null && availableWifiNetworks.Any())
                {
                    foreach (var wifiInfo in availableWifiNetworks)
                    {
                        // Blank SSIDs are skipped. Duplicates are kept, so an SSID seen from
                        // several access points is added more than once.
                        if (!string.IsNullOrWhiteSpace(wifiInfo.Name))
                        {
                            Bamboo.LogInfo($"Available Wifi : {wifiInfo.Name}");
                            availableWifiNetworksNames.Add(wifiInfo.Name);
                        }
                    }
                }
                else
                {
                    Bamboo.LogInfo("No available wifi networks found");
                }

            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }

            // Always returns a list, which is empty when nothing was found or an exception hit
            // before any name was added.
            return availableWifiNetworksNames;
        }
    }
}
