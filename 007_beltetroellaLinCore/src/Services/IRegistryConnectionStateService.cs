namespace beltetro.ellaLin.Core.Services
{
    /// <summary>
    /// Service for managing connection state persistence in Windows Registry.
    /// </summary>
    public interface IRegistryConnectionStateService
    {
        /// <summary>
        /// Saves the current connection state to registry.
        /// </summary>
        /// <param name="isConnected">Whether the VPN is connected.</param>
        /// <param name="serverId">The ID of the connected server (or -1 if disconnected).</param>
        void SaveConnectionState(bool isConnected, int serverId = -1);

        /// <summary>
        /// Gets the last saved connection state from registry.
        /// </summary>
        /// <returns>A tuple containing (IsConnected, ServerId).</returns>
        (bool IsConnected, int ServerId) GetLastConnectionState();

        /// <summary>
        /// Clears the saved connection state from registry.
        /// </summary>
        void ClearConnectionState();
    }
}
