using VpnManager.Abstracts.Entities;

namespace VpnManager.WireGuard.Infrastructure
{
    /// <summary>
    /// A tunnel to bring up: the written tunnel configuration file (its name, without extension,
    /// names the tunnel service), the tunnel's own IPv4 address from its Address line, and the
    /// folder that holds tunnel.dll and wintun.dll. The protocol is the caller's; the client does not read it.
    /// </summary>
    public class WireGuardConfig
    {
        public string ConfigFilePath { get; }
        public string? PrivateIp { get; }
        public string CustomDllPath { get; }

        public WireGuardConfig(string configFilePath, string? privateIp, VpnProtocol protocol, string customDllPath)
        {
            ConfigFilePath = configFilePath;
            PrivateIp = privateIp;
            CustomDllPath = customDllPath;
        }
    }
}
