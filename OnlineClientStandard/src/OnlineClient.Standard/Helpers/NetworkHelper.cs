/*
 * Maps a WinRT adapter id to the matching System.Net interface by parsing each interface Id as a
 * GUID. It returns null when no network is available, nothing matches, or an exception is logged.
 */
using System;
using NorvaVan.Bamboo.Logs;
using System.Net.NetworkInformation;

namespace OnlineClient.Standard.Helpers
{
    public static class NetworkHelper
    {
        public static NetworkInterface GetNetworkInterfaceById(Guid id)
        {
            try
            {
                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        // Ids that do not parse as GUIDs are skipped instead of being compared as
                        // text.
                        if (Guid.TryParse(networkInterface.Id, out Guid parsedId) && parsedId == id)
                        {
                            return networkInterface;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Bamboo.LogException(ex);
            }

            return null;
        }
    }
}
