using VpnManager.Abstracts.Entities;

namespace VpnManager.Native.Core
{
    /// <summary>
    /// RASCONNSTATE: the steps that RasDial reports and RasGetConnectStatus returns.
    /// </summary>
    public enum RasConnState
    {
        OpenPort = 0,
        PortOpened,
        ConnectDevice,
        DeviceConnected,
        AllDevicesConnected,
        Authenticate,
        AuthNotify,
        AuthRetry,
        AuthCallback,
        AuthChangePassword,
        AuthProject,
        AuthLinkSpeed,
        AuthAck,
        ReAuthenticate,
        Authenticated,
        PrepareForCallback,
        WaitForModemReset,
        WaitForCallback,
        Projected,
        StartAuthentication,
        CallbackComplete,
        LogonNetwork,
        SubEntryConnected,
        SubEntryDisconnected,
        ApplySettings,

        Interactive = 0x1000,
        RetryAuthentication,
        CallbackSetByCaller,
        PasswordExpired,
        InvokeEapUI,

        Connected = 0x2000,
        Disconnected
    }

    public static class RasConnStateExtensions
    {
        /// <summary>
        /// Any error ends the session. The steps before the paused ones are a dial in progress; a
        /// paused step waits for input that this client never gives, so it counts as down.
        /// </summary>
        public static VpnState ToVpnState(this RasConnState state, int error)
        {
            if (error != 0)
            {
                return VpnState.Disconnected;
            }

            return state switch
            {
                RasConnState.Connected => VpnState.Connected,
                < RasConnState.Interactive => VpnState.Connecting,
                _ => VpnState.Disconnected
            };
        }
    }
}
