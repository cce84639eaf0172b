using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Server;

namespace beltetro.ellaLin.Tests.CoreVpn;

[Collection(nameof(CoreVpnSetup))]
public class VpnConfigTests
{
    public VpnConfigTests() => CoreVpnSetup.Ensure();

    [Fact]
    public void OpenVpn_udp_config_carries_the_server_and_the_chosen_obfuscation()
    {
        CoreVpnSetup.Set("Obfuscations", "tls_crypt|chameleon_2");
        var server = CoreVpnSetup.NewServer(7, "ovpn_udp",
            new Service { Ip = "203.0.113.9", Port = 1194, Tls = "KEY", Obfuscation = new ServiceObfuscation { Key = "OBF" } });
        var service = (VpnConfigService)ServiceLocator.VpnConfigService;

        var config = File.ReadAllText(service.PrepareOpenVPNConfig(VpnProtocol.OpenVPN, server).ConfigFiles.ConfigPath);

        Assert.Contains("remote 203.0.113.9 443", config);
        Assert.Contains("proto udp\nexplicit-exit-notify 3", config);
        Assert.Contains("<tls-crypt>", config);
        Assert.Contains("obfuscate-udp OBF 0", config);
        Assert.Contains("dhcp-option DNS 9.9.9.9", config);
        Assert.Equal("203.0.113.9", service.LastOpenVpnEndpoint);
    }
}
