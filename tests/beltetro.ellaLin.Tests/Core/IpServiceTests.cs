using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Tests.CoreVpn;
using CommunityToolkit.Mvvm.Messaging;
using Xunit;

namespace beltetro.ellaLin.Tests.Core;

[Collection(nameof(CoreVpnSetup))]
public class IpServiceTests
{
    public IpServiceTests() => CoreVpnSetup.Ensure();

    [Fact]
    public async Task A_retried_address_lookup_sends_attempts_its_receivers_show()
    {
        var answers = new Queue<(int, string)>([(500, "down"), (200, """{"203.0.113.9":["de","Germany"]}""")]);
        using var api = new LocalApi(_ => answers.Dequeue());
        var sent = new List<RequestRetryAttemptMessage>();
        WeakReferenceMessenger.Default.Register<RequestRetryAttemptMessage>(sent, (_, m) => sent.Add(m));
        try
        {
            var (_, state) = await ServiceLocator.IpService.RefreshInfoAsync(force: true);

            Assert.Equal(IpReceivedState.Received, state);
            Assert.Equal([(1, 6, true), (2, 6, true)], sent.Where(m => m.RequestRetryType == RequestRetryType.IpInfo).Select(m => (m.Attempt, m.MaxAttempts, m.NeedShow)));
        }
        finally { WeakReferenceMessenger.Default.UnregisterAll(sent); }
    }

    [Fact]
    public async Task A_failed_change_of_address_is_tried_again_on_the_servers_control_api()
    {
        var answers = new Queue<(int, string)>([(502, "busy"), (200, "OK")]);
        using var api = new LocalApi(_ => answers.Dequeue());
        // Without an l2tp service the connect stops before dialing, and the session keeps its server.
        CoreVpnSetup.Set("Protocol", (byte)4);
        CoreVpnSetup.Set("L2TpPptpPassword", "secret");
        var server = CoreVpnSetup.NewServer(3, "httpd", new Service { Ip = new Uri(api.Url).Authority });
        await ServiceLocator.VpnService.ConnectAsync(server);
        Assert.Same(server, ServiceLocator.VpnService.CurrentServer);

        Assert.True(await ServiceLocator.IpService.ChangeIpAsync("198.51.100.7", CancellationToken.None));
        Assert.Equal(2, api.Requests.Count(r => r.StartsWith("POST /api.php action=change_ip&ip=198.51.100.7&auth=")));
    }
}
