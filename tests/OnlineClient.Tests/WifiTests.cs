using Newtonsoft.Json;
using OnlineClient.Standard.Helpers;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace OnlineClient.Tests
{
    /// <summary>
    /// The helpers as the example calls them, with the WinRT and netsh stand-ins fed from a file the test writes.
    /// </summary>
    public class WifiTests : IDisposable
    {
        private readonly string _machineFile = Path.GetTempFileName();

        public WifiTests()
        {
            Environment.SetEnvironmentVariable("ONLINECLIENT_WINRT_STANDIN", _machineFile);
            string netsh = Path.Combine(FindRepositoryRoot(), "stubs", "netsh");
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(netsh))
            {
                Environment.SetEnvironmentVariable("PATH", netsh + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            }
        }

        public void Dispose() => File.Delete(_machineFile);

        private static string FindRepositoryRoot()
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "OnlineClient.sln")))
            {
                directory = directory.Parent;
            }
            return directory.FullName;
        }

        private static object Network(string ssid, int quality = 50) => new
        {
            Ssid = ssid, Bssid = "aa:00:" + ssid, SignalBars = 3, SignalQuality = quality, Rssi = -60, ChannelCenterFrequencyInKilohertz = 2412000, UptimeSeconds = 60
        };

        private void WriteMachine(string saver, string connectedProfile, params object[][] adapterNetworks)
        {
            var adapters = adapterNetworks.Select((networks, i) => new { Id = "wifi" + i, ConnectedProfile = i == 0 ? connectedProfile : null, Networks = networks });
            File.WriteAllText(_machineFile, JsonConvert.SerializeObject(new { EnergySaverStatus = saver, Adapters = adapters }));
        }

        [Fact]
        public async Task AvailableNetworks_ListEveryNetworkOfEveryAdapter()
        {
            WriteMachine("Off", null, new[] { Network("A"), Network("") }, new[] { Network("C") });

            var networks = await WifiHelper.GetAvailableWifiNetworks();

            Assert.Equal(new[] { "A", "", "C" }, networks.Select(n => n.Name));
            var a = networks[0];
            Assert.Equal(("aa:00:A", (byte)3, -60d, 2412000, TimeSpan.FromSeconds(60)), (a.MACAddress, a.SignalBars, a.SignalStrengthInDecibelMilliwatts, a.ChannelCenterFrequencyInKilohertz, a.Uptime));
            Assert.Equal(new[] { "A", "C" }, await WifiHelper.GetAvailableWifiNetworksNames());
        }

        [Fact]
        public async Task NoAdapter_GivesNoNetworksAndNoConnection()
        {
            WriteMachine("Off", null);

            Assert.Empty(await WifiHelper.GetAvailableWifiNetworks());
            Assert.Empty(await WifiHelper.GetAvailableWifiNetworksNames());
            Assert.Null(await WifiHelper.GetConnectedWifiNetwork());
            Assert.Equal((null, 0), WifiHelper.GetWifiNameAndSignalBars());
        }

        [Fact]
        public async Task ConnectedNetwork_IsTheAvailableNetworkOfTheConnectedProfile()
        {
            WriteMachine("Off", "B", new[] { Network("A"), Network("B") });
            Assert.Equal("B", (await WifiHelper.GetConnectedWifiNetwork()).Name);

            WriteMachine("Off", null, new[] { Network("A"), Network("B") });
            Assert.Null(await WifiHelper.GetConnectedWifiNetwork());
        }

        [Theory]
        [InlineData(80, 5)]
        [InlineData(60, 4)]
        [InlineData(40, 3)]
        [InlineData(20, 2)]
        [InlineData(1, 1)]
        [InlineData(0, 0)]
        public void WifiNameAndSignalBars_TurnTheSignalPercentageIntoBars(int percent, int bars)
        {
            WriteMachine("Off", "Home", new[] { Network("Home", percent) });

            Assert.Equal(("Home", bars), WifiHelper.GetWifiNameAndSignalBars());
        }

        [Fact]
        public void BatterySaver_IsOnOnlyWhenTheSaverIsOn()
        {
            WriteMachine("On", null);
            Assert.True(BatteryHelper.CheckIfBatterySaverIsON());

            WriteMachine("Off", null);
            Assert.False(BatteryHelper.CheckIfBatterySaverIsON());
        }
    }
}
