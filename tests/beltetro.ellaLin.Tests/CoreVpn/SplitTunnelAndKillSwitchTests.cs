using System.Net;
using System.Text.RegularExpressions;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Enums;
using VpnManager.Abstracts.Entities;
using Rule = beltetro.ellaLin.Core.Providers.KillSwitchProvider.FirewallRule;
using VpnProtocol = beltetro.ellaLin.Models.Enums.VpnProtocol;

namespace beltetro.ellaLin.Tests.CoreVpn;

[Collection(nameof(CoreVpnSetup))]
public class SplitTunnelAndKillSwitchTests
{
    public SplitTunnelAndKillSwitchTests() => CoreVpnSetup.Ensure();

    [Fact]
    public void Split_tunnel_addresses_are_kept_once_in_one_spelling_and_become_host_routes()
    {
        var split = ProviderLocator.SplitTunnelIpProvider;
        // A list that is not JSON is read as separated values; what does not parse is dropped.
        CoreVpnSetup.Set("SplitTunnelIpAddressesJson", "192.0.2.1; 2001:DB8::0001,not-an-ip");
        Assert.Equal(["192.0.2.1", "2001:db8::1"], split.GetIpAddresses());

        Assert.False(split.TryAddIpAddress("2001:db8:0::1"));
        Assert.False(split.TryAddIpAddress("300.1.1.1"));
        Assert.True(split.TryAddIpAddress("198.51.100.20"));
        Assert.Equal(["192.0.2.1/32", "198.51.100.20/32", "2001:db8::1/128"], split.GetIpCidrs());

        Assert.True(split.RemoveIpAddress("192.0.2.1"));
        split.ClearIpAddresses();
        Assert.False(split.HasIpAddresses());
    }

    [Fact]
    public void WireGuard_allowed_ips_leave_the_lan_out_but_keep_server_routes_and_forced_hosts()
    {
        ProviderLocator.VpnBypassProvider.Update("10.117.0.1:80", null);
        try
        {
            var config = ProviderLocator.SplitTunnelIpProvider.ApplyWireGuardBypassConfig(
                "[Peer]\nAllowedIPs = 0.0.0.0/0, ::/0, 10.20.0.0/16\nEndpoint = 198.51.100.4:51820");
            var allowed = Regex.Match(config, "AllowedIPs = (.+)").Groups[1].Value.Split(", ");

            Assert.Equal(["0.0.0.0/5", "8.0.0.0/7", "11.0.0.0/8"], allowed[..3]);
            Assert.DoesNotContain(allowed, range => range.StartsWith("192.168.") || range.StartsWith("10.0.") || range.StartsWith("224.") || range == "0.0.0.0/0");
            Assert.Contains("::/0", allowed);
            Assert.Equal(["10.20.0.0/16", "10.117.0.1/32"], allowed[^2..]);
        }
        finally
        {
            ProviderLocator.VpnBypassProvider.Clear();
        }
    }

    /// <summary>
    /// VpnService dials L2TP and PPTP (Protocol 4 and 5) through the RAS client, whose entry names
    /// the tunnel; the kill switch lets the server of that protocol and the tunnel through.
    /// </summary>
    [Theory]
    [InlineData("l2tp", 4)]
    [InlineData("pptp", 5)]
    public void Kill_switch_permits_the_server_and_tunnel_of_an_L2tp_or_Pptp_session(string service, byte protocol)
    {
        var server = CoreVpnSetup.NewServer(3, service, new Service { Ip = "203.0.113.5" });

        Assert.Equal([IPAddress.Parse("203.0.113.5")], KillSwitchProvider.CollectServiceEndpoints(server, [(VpnProtocol)protocol]));
        Assert.Equal(["beltetro.ellaLin"], KillSwitchProvider.GetTunnelAdapterAliases((VpnProtocol)protocol, null));
    }

    /// <summary>
    /// The rules the kill switch plans for a mode and a VPN state, chained as BuildPolicy chains
    /// them (IPv6 denied, LAN allowed, the app and, in a session, endpoints and tunnel found).
    /// </summary>
    [Theory]
    [InlineData(KillSwitchMode.Off, VpnState.Disconnected, false, "")]
    [InlineData(KillSwitchMode.Off, VpnState.Connected, false, "BlockAll DhcpAndNeighborDiscovery AllIpv4 BlockDns Loopback Application VpnEndpoints TunnelInterface")]
    [InlineData(KillSwitchMode.OnLaunch, VpnState.Disconnected, false, "BlockAll DhcpAndNeighborDiscovery LocalNetwork Loopback Application")]
    [InlineData(KillSwitchMode.OnConnect, VpnState.Disconnected, false, "")]
    [InlineData(KillSwitchMode.OnConnect, VpnState.Connecting, true, "BlockAll DhcpAndNeighborDiscovery LocalNetwork BlockDns Loopback Application VpnEndpoints TunnelInterface")]
    public void Kill_switch_plans_its_firewall_rules_by_mode_and_state(KillSwitchMode mode, VpnState state, bool broken, string expected)
    {
        var required = KillSwitchProvider.IsKillSwitchRequired(mode, state, broken, false);
        var filtering = KillSwitchProvider.IsKillSwitchBlocking(required, state, broken);
        var session = KillSwitchProvider.IsSessionInProgress(state, broken, false);

        IReadOnlyList<Rule> rules = KillSwitchProvider.PlanFirewallRules(
            filtering,
            KillSwitchProvider.IsIpv6BlockRequired(true, state, broken),
            KillSwitchProvider.IsOutsideDnsBlockRequired(state, broken, false),
            allowLocalNetwork: filtering,
            hasApplication: true,
            hasEndpoints: session,
            hasTunnelInterface: session);

        Assert.Equal(expected, string.Join(' ', rules));
        Assert.True(rules.Count <= KillSwitchProvider.MaxFilterWeight);
    }
}
