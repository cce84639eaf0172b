using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace VpnManager.XRay.Core.Utilities
{
    /// <summary>
    /// The physical network path that the tunnel is built over.
    /// </summary>
    public static class NetworkInterfaceUtils
    {
        /// <summary>
        /// The interface that is up, not loopback or a tunnel, and speaks IPv4; one with an IPv4
        /// gateway (the default route) comes first.
        /// </summary>
        public static NetworkInterface GetCurrentNetworkInterface()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == OperationalStatus.Up
                             && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback
                             && ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                             && ni.Supports(NetworkInterfaceComponent.IPv4))
                .OrderBy(ni => GetInterfaceGateway(ni) == null ? 1 : 0)
                .FirstOrDefault()
                ?? throw new InvalidOperationException("No active network interface was found.");
        }

        /// <summary>
        /// The interface's first IPv4 gateway, or null when it has none.
        /// </summary>
        public static string? GetInterfaceGateway(NetworkInterface networkInterface)
        {
            return networkInterface.GetIPProperties().GatewayAddresses
                .Select(gateway => gateway.Address)
                .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork && !address.Equals(IPAddress.Any))
                ?.ToString();
        }

        /// <summary>
        /// The IPv4 interface index, or 0 when the interface has no IPv4.
        /// </summary>
        public static uint GetInterfaceIndex(NetworkInterface networkInterface)
        {
            return networkInterface.Supports(NetworkInterfaceComponent.IPv4)
                ? (uint)(networkInterface.GetIPProperties().GetIPv4Properties()?.Index ?? 0)
                : 0;
        }
    }
}
