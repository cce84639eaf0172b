namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// VPN protocol; the "Protocol" setting stores it as a byte, 255 standing for the automatic
/// choice. The first name of each value is its wire name: the key of the server's "services"
/// entry and the "protocol" of the remote config, which Enum.TryParse reads (ToString of a value with several names
/// may give any of them).
/// The other names stand for the same values, since the callers read one protocol under several
/// names.
/// </summary>
public enum VpnProtocol : byte
{
   ovpn_udp = 0,
   ovpn_tcp = 1,
   wg = 2,
   xray = 3,
   l2tp = 4,
   pptp = 5,
   ikev2 = 6,
   amneziawg = 7,
   wstunnel_tls_wg_tcp = 8,
   wstunnel_ru_land_wg_udp = 9,
   none = 10,
   auto = 255,

   OpenVPN = ovpn_udp,
   OpenVpn = ovpn_udp,
   OpenVpnUdp = ovpn_udp,
   Openvpn_udp = ovpn_udp,
   Udp = ovpn_udp,
   OpenVPNTcp = ovpn_tcp,
   OpenVpnTcp = ovpn_tcp,
   Openvpn_tcp = ovpn_tcp,
   Tcp = ovpn_tcp,
   Chameleon = ovpn_tcp,
   WireGuard = wg,
   Wireguard = wg,
   WireGuardUdp = wg,
   AmneziaWg = wg,
   Amnezia_wg = wg,
   Amnezia = wg,
   WgForWindows = wg,
   XRay = xray,
   Xray = xray,
   L2TP = l2tp,
   L2Tp = l2tp,
   PPTP = pptp,
   Pptp = pptp,
   IKEv2 = ikev2,
   IkeV2 = ikev2,
   Ikev2 = ikev2,
   Native = ikev2,
   AmneziaWG = amneziawg,
   WstunnelTlsWgTcp = wstunnel_tls_wg_tcp,
   WireGuardTcp = wstunnel_tls_wg_tcp,
   WstunnelRuLandWgUdp = wstunnel_ru_land_wg_udp,
   None = none,
   Auto = auto,
   Automatic = auto,
   Default = auto
}
