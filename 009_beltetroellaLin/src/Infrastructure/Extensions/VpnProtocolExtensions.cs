using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Infrastructure.Extensions;

public static class VpnProtocolExtensions
{
    public static bool IsOvpnProtocol(this VpnProtocol protocol)
    {
        return protocol is VpnProtocol.Openvpn_tcp or VpnProtocol.Openvpn_udp;
    }

    public static bool SupportsObfuscation(this VpnProtocol protocol, VpnObfuscation obfuscation)
    {
        return protocol switch
        {
            VpnProtocol.Openvpn_udp => (int)obfuscation is >= 0 and <= 2 or 4,
            VpnProtocol.Openvpn_tcp => (int)obfuscation is >= 0 and <= 1 or 3,
            VpnProtocol.Amnezia_wg => (int)obfuscation is 5 or 7 or 8,
            VpnProtocol.Xray => obfuscation == VpnObfuscation.Reality,
            _ => false
        };
    }

    public static bool ExtendedEquals(this VpnProtocol protocol, VpnManager.Abstracts.Entities.VpnProtocol vpnProtocol)
    {
        // Only OpenVpn and AmneziaWG can match. Every other library value, WireGuard included,
        // returns false.
        return vpnProtocol switch
        {
            VpnManager.Abstracts.Entities.VpnProtocol.OpenVpn => protocol is VpnProtocol.Openvpn_tcp
                or VpnProtocol.Openvpn_udp,
            VpnManager.Abstracts.Entities.VpnProtocol.AmneziaWG => protocol == VpnProtocol.Amnezia_wg,
            _ => false
        };
    }
}
