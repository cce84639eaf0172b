namespace VpnManager.OpenVPN.Core.Management
{
    /// <summary>
    /// Commands of the OpenVPN management interface that switch its notifications.
    /// </summary>
    public static class ManagementCommand
    {
        /// <summary>
        /// ">BYTECOUNT:" every <paramref name="seconds"/> seconds; 0 turns it off.
        /// </summary>
        public static string EnableBytecount(int seconds) => $"bytecount {seconds}";

        /// <summary>
        /// ">STATE:" on every state change.
        /// </summary>
        public static string NotifyStateChanges(bool enable) => enable ? "state on" : "state off";
    }
}
