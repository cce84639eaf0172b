namespace VpnManager.XRay.Infrastructure
{
    /// <summary>
    /// What an XRay client needs to start a session: the xray JSON and leaf configs written by the
    /// caller, the loopback SOCKS endpoint they name, the server to route around the tunnel, and
    /// the tunnel's gateway and adapter name.
    /// </summary>
    public class XRayConfig
    {
        public string? ConfigPath { get; set; }
        public string? LeafConfigPath { get; set; }
        public string? ExePath { get; set; }
        public string? LocalIp { get; set; }
        public int LocalPort { get; set; }
        public string? ServerIp { get; set; }

        /// <summary>
        /// Further server addresses of the pool (optimal mode); each gets a route past the tunnel.
        /// </summary>
        public List<string>? PoolServerIps { get; set; }

        public string? TunGateway { get; set; }
        public string? WintunNetworkInterfaceName { get; set; }
    }
}
