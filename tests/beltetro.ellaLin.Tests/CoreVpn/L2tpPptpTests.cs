using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models;
using VpnManager.Abstracts.Entities;

namespace beltetro.ellaLin.Tests.CoreVpn;

/// <summary>
/// An L2TP or PPTP connect through VpnService hands the L2TP/PPTP client the server's service of
/// that protocol; RAS is not there off Windows, so the dial fails right after and the session ends.
/// </summary>
[Collection(nameof(CoreVpnSetup))]
public class L2tpPptpTests
{
    public L2tpPptpTests() => CoreVpnSetup.Ensure();

    [Theory]
    [InlineData("l2tp", 4, "L2TP")]
    [InlineData("pptp", 5, "PPTP")]
    public async Task Connect_dials_the_service_of_the_chosen_protocol(string service, byte protocol, string dialed)
    {
        CoreVpnSetup.Set("Protocol", protocol);
        CoreVpnSetup.Set("L2TpPptpPassword", "secret");
        var server = CoreVpnSetup.NewServer(3, service, new Service { Ip = "203.0.113.5" });
        var vpn = ServiceLocator.VpnService;

        await vpn.ConnectAsync(server);

        Assert.Contains(CoreVpnSetup.Log.Lines, line => line.Contains($"Dialing {dialed} server 203.0.113.5."));
        Assert.Equal(VpnState.Disconnected, vpn.CurrentState);
    }
}
