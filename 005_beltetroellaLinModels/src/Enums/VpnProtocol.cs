namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// VPN protocol; the "Protocol" setting stores it as a byte, 255 standing for the automatic
/// choice. Each value's lower-case name is its wire name: the key of the server's "services"
/// entry and the "protocol" of the remote config, which Enum.TryParse reads and ToString must
/// give back. The other names stand for the same values, since the callers read one protocol
/// under several names. With more than 32 names, .NET's ToString binary-searches the names
/// in declaration order (which must stay sorted by value), so each wire name stands where that
/// search lands in its group; EnumWireNameTests pins this.
/// </summary>
public enum VpnProtocol : byte
{
   OpenVPN = ovpn_udp, OpenVpn = ovpn_udp, OpenVpnUdp = ovpn_udp, Openvpn_udp = ovpn_udp, Udp = ovpn_udp, ovpn_udp = 0,
   OpenVPNTcp = ovpn_tcp, OpenVpnTcp = ovpn_tcp, Openvpn_tcp = ovpn_tcp, Tcp = ovpn_tcp, Chameleon = ovpn_tcp, ovpn_tcp = 1,
   WireGuard = wg, Wireguard = wg, WireGuardUdp = wg, AmneziaWg = wg, Amnezia_wg = wg, wg = 2, Amnezia = wg, WgForWindows = wg,
   xray = 3, XRay = xray, Xray = xray,
   l2tp = 4, L2TP = l2tp, L2Tp = l2tp,
   pptp = 5, PPTP = pptp, Pptp = pptp,
   ikev2 = 6, IKEv2 = ikev2, IkeV2 = ikev2, Ikev2 = ikev2, Native = ikev2,
   AmneziaWG = amneziawg, amneziawg = 7,
   WstunnelTlsWgTcp = wstunnel_tls_wg_tcp, WireGuardTcp = wstunnel_tls_wg_tcp, wstunnel_tls_wg_tcp = 8,
   wstunnel_ru_land_wg_udp = 9, WstunnelRuLandWgUdp = wstunnel_ru_land_wg_udp,
   none = 10, None = none,
   Auto = auto, auto = 255, Automatic = auto, Default = auto,
}
