/*
 * Translates the app's VpnProtocol into the VPN library's protocol enum and asks the client
 * manager for the matching client. Both overloads use the same mapping; the generic one forwards
 * its type argument to GetClient<T>.
 */
using VpnManager.Abstracts;
using VpnManager.Abstracts.Interfaces;
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Infrastructure.Extensions;

public static class VpnClientManagerExtensions
{
    public static IVpnClient GetVpnClient(this IVpnClientManager vpnClientManager, VpnProtocol protocol)
    {
        // Both OpenVPN variants map to OpenVpn, and Amnezia_wg maps to AmneziaWG. Every other
        // value takes the WireGuard arm, so a newly added protocol silently becomes WireGuard
        // unless it gets its own case here.
        VpnManager.Abstracts.Entities.VpnProtocol convertedProtocol = protocol switch
        {
            VpnProtocol.Openvpn_tcp => VpnManager.Abstracts.Entities.VpnProtocol.OpenVpn,
            VpnProtocol.Openvpn_udp => VpnManager.Abstracts.Entities.VpnProtocol.OpenVpn,
            VpnProtocol.Amnezia_wg => VpnManager.Abstracts.Entities.VpnProtocol.AmneziaWG,
            _ => VpnManager.Abstracts.Entities.VpnProtocol.WireGuard
        };

        return vpnClientManager.GetClient(convertedProtocol);
    }

    public static IVpnClient GetVpnClient<T>(this IVpnClientManager vpnClientManager, VpnProtocol protocol)
    {
        VpnManager.Abstracts.Entities.VpnProtocol convertedProtocol = protocol switch
        {
            VpnProtocol.Openvpn_tcp => VpnManager.Abstracts.Entities.VpnProtocol.OpenVpn,
            VpnProtocol.Openvpn_udp => VpnManager.Abstracts.Entities.VpnProtocol.OpenVpn,
            VpnProtocol.Amnezia_wg => VpnManager.Abstracts.Entities.VpnProtocol.AmneziaWG,
            _ => VpnManager.Abstracts.Entities.VpnProtocol.WireGuard
        };

        // Same mapping as the non-generic overload, so any change to one switch has to be made to
        // the other.
        return vpnClientManager.GetClient<T>(convertedProtocol);
    }
}
