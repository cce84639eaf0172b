namespace VpnManager.Abstracts.Entities
{
    /// <summary>
    /// State of a VPN client. Disconnected is the default value. The second names stand for the
    /// same values, since the clients and their callers read one state under either name.
    /// </summary>
    public enum VpnState
    {
        Disconnected = 0,
        Connecting,
        Connected,
        Disconnecting,
        Reconnecting,
        NotSet,
        Invalid,

        NotConnected = Disconnected,
        Stopped = Disconnected,
        Offline = Disconnected,
        ConnectionSucceed = Connected,
        Online = Connected
    }

    public static class VpnStateExtensions
    {
        /// <summary>
        /// True while a session is starting, up or being rebuilt.
        /// </summary>
        public static bool IsActive(this VpnState state)
        {
            return state is VpnState.Connecting or VpnState.Connected or VpnState.Reconnecting;
        }
    }
}
