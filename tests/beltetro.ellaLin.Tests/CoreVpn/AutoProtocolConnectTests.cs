using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Settings;
using VpnManager.Abstracts.Entities;
using VpnProtocol = beltetro.ellaLin.Models.Enums.VpnProtocol;

namespace beltetro.ellaLin.Tests.CoreVpn;

/// <summary>
/// The Auto cycle over a VPN service whose connects succeed only for the protocols the test names.
/// </summary>
[Collection(nameof(CoreVpnSetup))]
public class AutoProtocolConnectTests
{
    public AutoProtocolConnectTests() => CoreVpnSetup.Ensure();

    private static string Setting(string key) => SettingsProvider.Instance.GetSetting(key, string.Empty);

    [Fact]
    public async Task Auto_tries_the_priority_list_in_order_and_starts_with_the_last_success_next_time()
    {
        CoreVpnSetup.Set("AutoConnectPriority", string.Empty);
        CoreVpnSetup.Set("LastSuccessfulAutoProtocol", string.Empty);
        CoreVpnSetup.Set("LastSuccessfulAutoObfuscations", string.Empty);
        var vpn = new FakeVpnService { Connects = protocol => protocol == VpnProtocol.XRay };
        var auto = new AutoProtocolConnectService(vpn, CoreVpnSetup.Log);

        await auto.ConnectAutoAsync(null!);

        Assert.Equal([VpnProtocol.OpenVPN, VpnProtocol.WireGuard, VpnProtocol.XRay], vpn.Tried);
        Assert.Equal(("xray", "vless", "vless"), (Setting("LastSuccessfulAutoProtocol"), Setting("LastSuccessfulAutoObfuscations"), Setting("Obfuscations")));
        Assert.Equal((byte)VpnProtocol.Automatic, SettingsProvider.Instance.GetSetting("Protocol", (byte)0));

        // Nothing connects now: the remembered entry goes first, and the user's obfuscations
        // come back after the cycle.
        vpn.Tried.Clear();
        vpn.Connects = _ => false;
        CoreVpnSetup.Set("Obfuscations", "tls_crypt");
        await auto.ConnectAutoAsync(null!);

        Assert.Equal([VpnProtocol.XRay, VpnProtocol.OpenVPN, VpnProtocol.WireGuard, VpnProtocol.OpenVPNTcp], vpn.Tried);
        Assert.Equal(("tls_crypt", "xray"), (Setting("Obfuscations"), Setting("LastSuccessfulAutoProtocol")));
        Assert.False(auto.IsAutoConnecting);
    }

    private sealed class FakeVpnService : IVpnService
    {
        public Func<VpnProtocol, bool> Connects = _ => false;
        public readonly List<VpnProtocol> Tried = [];

        public event EventHandler<BytesResponseEventArgs>? BytesReceived { add { } remove { } }
        public event EventHandler<VpnState>? StateReceived;

        public VpnProtocol? CurrentProtocol => null;
        public Server CurrentServer => null!;
        public VpnState CurrentState { get; private set; }
        public VpnState DisplayedVpnState { get; private set; }
        public bool IsChangingServer { get; set; }
        public bool IsConnectionBroken { get; set; }
        public bool IsSessionActive => CurrentState.IsActive();
        public long OperationSequence => 0;
        public bool ShouldSuppressConnectErrors => false;

        public Task ConnectAsync(Server? server = null)
        {
            var protocol = (VpnProtocol)SettingsProvider.Instance.GetSetting("Protocol", (byte)0);
            Tried.Add(protocol);
            StateReceived?.Invoke(this, VpnState.Connecting);
            CurrentState = DisplayedVpnState = Connects(protocol) ? VpnState.Connected : VpnState.Disconnected;
            StateReceived?.Invoke(this, CurrentState);
            return Task.CompletedTask;
        }

        public void Disconnect() => CurrentState = DisplayedVpnState = VpnState.Disconnected;

        public void DisconnectByUser() => Disconnect();

        public void Dispose()
        {
        }
    }
}
