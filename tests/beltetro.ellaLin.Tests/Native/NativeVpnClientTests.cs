using VpnManager.Abstracts.Entities;
using VpnManager.Native.Core;
using VpnManager.Native.Infrastructure;
using Xunit;

namespace beltetro.ellaLin.Tests.Native;

/// <summary>
/// What the L2TP/PPTP client writes into its RAS entry for a config, and how it reads RAS states.
/// RAS itself needs Windows and is not called here.
/// </summary>
public class NativeVpnClientTests
{
    [Fact]
    public void L2tp_entry_dials_over_ipsec_with_the_preshared_key()
    {
        var settings = RasEntrySettings.For(new NativeVpnConfig("198.51.100.7", VpnProtocol.L2TP, "code", "secret", "psk"));

        Assert.Equal(("198.51.100.7", "WAN Miniport (L2TP)", RasEntrySettings.StrategyL2tpOnly),
            (settings.PhoneNumber, settings.DeviceName, settings.VpnStrategy));
        Assert.Equal(RasEntrySettings.UsePreSharedKey, settings.Options2 & RasEntrySettings.UsePreSharedKey);
        Assert.Equal(RasEntrySettings.RemoteDefaultGateway, settings.Options & RasEntrySettings.RemoteDefaultGateway);
        Assert.Equal(("psk", "code", "secret"), (settings.PreSharedKey, settings.UserName, settings.Password));
    }

    [Fact]
    public void Pptp_entry_takes_no_preshared_key()
    {
        var settings = RasEntrySettings.For(new NativeVpnConfig("198.51.100.7", VpnProtocol.PPTP, "code", "secret", "psk"));

        Assert.Equal(("WAN Miniport (PPTP)", RasEntrySettings.StrategyPptpOnly), (settings.DeviceName, settings.VpnStrategy));
        Assert.Equal(0u, settings.Options2 & RasEntrySettings.UsePreSharedKey);
        Assert.Null(settings.PreSharedKey);
    }

    [Fact]
    public void Other_protocols_are_not_dialed()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            RasEntrySettings.For(new NativeVpnConfig("198.51.100.7", VpnProtocol.OpenVPN, "code", "secret", "psk")));
    }

    [Theory]
    [InlineData(RasConnState.Authenticate, 0, VpnState.Connecting)]
    [InlineData(RasConnState.Connected, 0, VpnState.Connected)]
    [InlineData(RasConnState.Interactive, 0, VpnState.Disconnected)]
    [InlineData(RasConnState.Connected, 691, VpnState.Disconnected)]
    public void Ras_states_map_to_vpn_states(RasConnState step, int error, VpnState expected)
    {
        Assert.Equal(expected, step.ToVpnState(error));
    }
}
