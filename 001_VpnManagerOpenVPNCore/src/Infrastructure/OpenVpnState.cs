namespace VpnManager.OpenVPN.Infrastructure
{
    /// <summary>
    /// States that openvpn.exe reports on its management interface (">STATE:" lines and the
    /// reply to the "state" command).
    /// </summary>
    public enum OpenVpnState
    {
        CONNECTING,
        WAIT,
        AUTH,
        GET_CONFIG,
        ASSIGN_IP,
        ADD_ROUTES,
        CONNECTED,
        RECONNECTING,
        EXITING,
        RESOLVE,
        TCP_CONNECT,
        AUTH_PENDING
    }
}
