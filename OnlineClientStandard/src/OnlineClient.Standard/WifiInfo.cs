/*
 * Mutable holder for one Wi-Fi network's details. Not every helper fills every field:
 * GetActiveWifiNetworkDetails sets only the name, MAC address and bars.
 */
using System;

namespace OnlineClient.Standard
{
    public class WifiInfo
    {
        public string Name { get; set; }
        public string MACAddress { get; set; }
        public byte SignalBars { get; set; }
        public double SignalStrengthInDecibelMilliwatts { get; set; }
        public int ChannelCenterFrequencyInKilohertz { get; set; }
        public TimeSpan Uptime { get; set; }
        public long SpeedInBitsPerSecond { get; set; }
    }
}
