using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Tests.CoreVpn;

/// <summary>
/// Each protocol's config as VpnConfigService and XrayProvider make it from a server and the
/// settings. The AmneziaWG download shows WPF texts, so its rules are read where they live.
/// </summary>
[Collection(nameof(CoreVpnSetup))]
public class VpnConfigTests
{
    public VpnConfigTests() => CoreVpnSetup.Ensure();

    private static VpnConfigService ConfigService => (VpnConfigService)ServiceLocator.VpnConfigService;

    private static XrayConfig VlessConfig(int serverId, string address) => new()
    {
        ServerId = serverId,
        Version = "1",
        Outbounds = [JsonDocument.Parse($$$"""{"protocol":"vless","settings":{"vnext":[{"address":"{{{address}}}","port":443}]}}""").RootElement]
    };

    [Fact]
    public void OpenVpn_udp_config_carries_the_server_and_the_chosen_obfuscation()
    {
        CoreVpnSetup.Set("Obfuscations", "tls_crypt|chameleon_2");
        var server = CoreVpnSetup.NewServer(7, "ovpn_udp",
            new Service { Ip = "203.0.113.9", Port = 1194, Tls = "KEY", Obfuscation = new ServiceObfuscation { Key = "OBF" } });

        var config = File.ReadAllText(ConfigService.PrepareOpenVPNConfig(VpnProtocol.OpenVPN, server).ConfigFiles.ConfigPath);

        // Stealth (chameleon_2) on UDP always dials port 443.
        Assert.Contains("remote 203.0.113.9 443", config);
        Assert.Contains("proto udp\nexplicit-exit-notify 3", config);
        Assert.Contains("-----BEGIN OpenVPN Static key V1-----\r\nKEY", config);
        Assert.Contains("obfuscate-udp OBF 0", config);
        Assert.Contains("dhcp-option DNS 9.9.9.9", config);
        Assert.Equal("203.0.113.9", ConfigService.LastOpenVpnEndpoint);
    }

    [Fact]
    public void OpenVpn_tcp_over_wss_dials_the_wss_port_and_a_missing_service_is_refused()
    {
        CoreVpnSetup.Set("Obfuscations", "tls_crypt_v2|pure_ws");
        var wss = new WssObfuscation { Host = "wss.example", Url = "/t", Sni = "sni.example", Port = 8443 };
        var server = CoreVpnSetup.NewServer(8, "ovpn_tcp", new Service { Ip = "203.0.113.10", Port = 1443, TlsV2 = "V2", WssObfuscation = wss });

        var config = File.ReadAllText(ConfigService.PrepareOpenVPNConfig(VpnProtocol.Tcp, server).ConfigFiles.ConfigPath);

        Assert.Contains("remote 203.0.113.10 8443", config);
        Assert.Contains("proto tcp", config);
        Assert.Contains("<tls-crypt-v2>", config);
        Assert.Contains("wss-proxy wss.example /t\nwss-proxy-sni sni.example", config);
        Assert.ThrowsAny<Exception>(() => ConfigService.PrepareOpenVPNConfig(VpnProtocol.OpenVPN, server));
    }

    [Theory]
    [InlineData("awg2|awg2s4|awg3", "5")]
    [InlineData("awg2|awg2s4", "4")]
    [InlineData("awg2", "3")]
    [InlineData("", "1")]
    public void AmneziaWg_config_is_asked_for_the_strongest_chosen_obfuscation(string obfuscations, string expected)
    {
        CoreVpnSetup.Set("Obfuscations", obfuscations);
        var chosen = ProviderLocator.ObfuscationProvider;

        Assert.Equal(expected, VpnConfigService.GetAwgApiParam(
            chosen.AnyObfuscation(VpnObfuscation.Awg3), chosen.AnyObfuscation(VpnObfuscation.Awg2S4), chosen.AnyObfuscation(VpnObfuscation.Awg2)));
    }

    [Fact]
    public void Xray_config_for_a_vless_server_joins_its_outbound_the_loopback_inbound_and_the_routing()
    {
        var xray = ProviderLocator.XrayProvider;
        // The set starts from what an earlier run stored beside the program.
        xray.XrayConfigs.Clear();
        xray.XrayConfigs.Add(VlessConfig(5, "198.51.100.4"));
        ProviderLocator.VpnBypassProvider.Update("10.117.0.1", ["not-an-ip"]);

        try
        {
            Assert.Equal("198.51.100.4", xray.PrepareXRayConfig(5, "10.8.0.1"));
        }
        finally
        {
            ProviderLocator.VpnBypassProvider.Clear();
        }

        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(Constants.AppDataVersionFolder, "xray_config.json")))!;
        var loopback = ProviderLocator.XrayLoopbackEndpointProvider;
        Assert.Equal(("vless", "proxy"), ((string)config["outbounds"]![0]!["protocol"]!, (string)config["outbounds"]![0]!["tag"]!));
        Assert.Equal((loopback.LocalIp, loopback.LocalPort), ((string)config["inbounds"]![0]!["listen"]!, (int)config["inbounds"]![0]!["port"]!));
        Assert.Equal("9.9.9.9", (string)config["dns"]!["servers"]![0]!);

        var rules = config["routing"]!["rules"]!.AsArray();
        // Forced-tunnel hosts, then xray's own DNS through the proxy and port 53 to dns-out, then
        // the LAN ranges direct, with the forced hosts cut out of 10.0.0.0/8.
        Assert.Equal("""["10.117.0.1/32","10.8.0.1/32"]""", rules[0]!["ip"]!.ToJsonString());
        Assert.Equal(("dns-in", "proxy"), ((string)rules[1]!["inboundTag"]![0]!, (string)rules[1]!["outboundTag"]!));
        Assert.Equal("dns-out", (string)rules[2]!["outboundTag"]!);
        var direct = rules[3]!["ip"]!.AsArray().Select(ip => (string)ip!).ToList();
        Assert.Equal("direct", (string)rules[3]!["outboundTag"]!);
        Assert.Contains("192.168.0.0/16", direct);
        Assert.Contains("10.0.0.0/13", direct);
        Assert.Contains("10.8.0.0/32", direct);
        Assert.DoesNotContain("10.0.0.0/8", direct);
        Assert.DoesNotContain("10.8.0.1/32", direct);
    }

    [Fact]
    public async Task Xray_config_fetched_for_a_new_server_version_replaces_the_old_one()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        CoreVpnSetup.Set("ApiDomain", $"http://127.0.0.1:{port}");
        var serve = Task.Run(async () =>
        {
            var context = await http.GetContextAsync();
            var body = Encoding.UTF8.GetBytes("""{"6":{"outbounds":[{"protocol":"vless","settings":{"vnext":[{"address":"198.51.100.66"}]}}]}}""");
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
            return context.Request.Url!.AbsolutePath;
        });
        var xray = ProviderLocator.XrayProvider;
        xray.XrayConfigs.Clear();
        xray.XrayConfigs.Add(VlessConfig(6, "198.51.100.6"));
        var server = CoreVpnSetup.NewServer(6, "xray", new Service { Version = "2" });
        Assert.Equal([server], xray.GetServersWithoutConfigs([server]));

        await xray.UpdateConfigAsync("CODE1", [server]);

        Assert.Equal("/api/vpn_get_config_xray.php", await serve);
        Assert.Equal("198.51.100.66", xray.PrepareXRayConfig(6));
        Assert.Empty(xray.GetServersWithoutConfigs([server]));
    }
}
