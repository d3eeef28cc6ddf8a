/*
 * Prints, in order: the visible Wi-Fi networks, their names, the connected network, the current
 * Wi-Fi's name and signal bars, the active network's MAC address, and whether battery saver is on.
 */
using OnlineClient.Standard;
using OnlineClient.Standard.Helpers;
using System;
using System.Threading.Tasks;

namespace WifiExample
{
    public static class Program
    {
        public static async Task Main()
        {
            // Each network is printed in full through Describe before the names-only list.
            foreach (WifiInfo network in await WifiHelper.GetAvailableWifiNetworks())
            {
                Console.WriteLine($"Network: {Describe(network)}");
            }
            Console.WriteLine("Names: " + string.Join(", ", await WifiHelper.GetAvailableWifiNetworksNames()));
            // A null result prints "none" instead of the details.
            WifiInfo connected = await WifiHelper.GetConnectedWifiNetwork();
            Console.WriteLine("Connected: " + (connected == null ? "none" : Describe(connected)));
            // This call is synchronous and returns a tuple; a null name prints "none".
            var (ssid, signalBars) = WifiHelper.GetWifiNameAndSignalBars();
            Console.WriteLine($"Wi-Fi name: {ssid ?? "none"}, signal bars: {signalBars}");
            WifiInfo active = WifiHelper.GetActiveWifiNetworkDetails();
            Console.WriteLine("Active Wi-Fi: " + (active == null ? "none" : $"{active.Name}, MAC {active.MACAddress}"));
            Console.WriteLine("Battery saver: " + (BatteryHelper.CheckIfBatterySaverIsON() ? "on" : "off"));
        }

        private static string Describe(WifiInfo network)
        {
            // Prints MACAddress labelled as the BSSID, next to the signal, frequency, uptime and
            // speed values.
            return $"{network.Name} (BSSID {network.MACAddress}, {network.SignalBars} bars, {network.SignalStrengthInDecibelMilliwatts} dBm, " +
                $"{network.ChannelCenterFrequencyInKilohertz} kHz, up {network.Uptime}, {network.SpeedInBitsPerSecond} bit/s)";
        }
    }
}
