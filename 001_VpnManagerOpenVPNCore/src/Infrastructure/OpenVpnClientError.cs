namespace VpnManager.OpenVPN.Infrastructure
{
    /// <summary>
    /// Why a Connect attempt of the OpenVPN client failed before openvpn.exe connected.
    /// </summary>
    public enum OpenVpnClientError
    {
        ManagementPortUnavailable,
        ConfigPreparationFailed,
        AdapterNotFound,
        ProcessStartFailed
    }
}
