// Stand-in for the Xam.Plugin.Connectivity package, which the registry does not serve: the kinds
// of network this machine is connected by, read from its network interfaces.
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity.Abstractions
{
    public enum ConnectionType
    {
        Cellular,
        WiFi,
        Desktop,
        Wimax,
        Other,
        Bluetooth,
    }

    public interface IConnectivity
    {
        /// <summary>
        /// Only ConnectionTypes is declared here, while the plugin's IConnectivity also has
        /// IsConnected, bandwidths, reachability checks and a ConnectivityChanged event, none of
        /// which this stub offers.
        /// </summary>
        IEnumerable<ConnectionType> ConnectionTypes { get; }
    }
}

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        public static IConnectivity Current { get; } = new InterfaceConnectivity();

        class InterfaceConnectivity : IConnectivity
        {
            public IEnumerable<ConnectionType> ConnectionTypes =>
                NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => Kind(n.NetworkInterfaceType))
                    .Distinct()
                    .ToList();

            static ConnectionType Kind(NetworkInterfaceType type)
            {
                switch (type)
                {
                    case NetworkInterfaceType.Wireless80211: return ConnectionType.WiFi;
                    case NetworkInterfaceType.Wwanpp:
                    case NetworkInterfaceType.Wwanpp2: return ConnectionType.Cellular;
                    case NetworkInterfaceType.Ethernet:
                    case NetworkInterfaceType.GigabitEthernet:
                    case NetworkInterfaceType.FastEthernetT:
                    case NetworkInterfaceType.FastEthernetFx: return ConnectionType.Desktop;
                    default: return ConnectionType.Other;
                }
            }
        }
    }
}
