namespace VpnManager.WireGuard.Infrastructure
{
    /// <summary>
    /// What a WireGuard-type client tells of its tunnel besides its state.
    /// </summary>
    public interface IWireGuardProperties
    {
        /// <summary>
        /// Endpoint addresses of the peers of the tunnel being connected; empty when none.
        /// </summary>
        HashSet<string> GetPeers();
    }
}
