namespace VpnManager.Abstracts.Entities
{
    /// <summary>
    /// Protocol under which a client is registered with the <see cref="VpnClientManager"/>.
    /// </summary>
    public enum VpnProtocol
    {
        None = 0,
        OpenVPN,
        WireGuard,
        AmneziaWG,
        L2TP,
        PPTP,
        XRay,

        OpenVpn = OpenVPN,
        WgForWindows = AmneziaWG
    }
}
