using System.Net.Sockets;
using beltetro.ellaLin.Core.Helpers;
using beltetro.ellaLin.Core.Providers;
using Xunit;

namespace beltetro.ellaLin.Tests.Core;

public class RetryAndDnsRulesTests
{
    [Fact]
    public void RetryScheduleFallsBackToItsLastEntries_AndJitterStaysInBounds()
    {
        var provider = new RetryTimeoutProvider();
        var policy = RetryTimeoutProvider.GeoIp;

        Assert.Equal(TimeSpan.FromSeconds(3), provider.GetTimeout(policy, 1));
        Assert.Equal(TimeSpan.FromSeconds(10), provider.GetTimeout(policy, 9));

        var delay = provider.GetRetryDelay(RetryTimeoutProvider.Authorize, 3);
        Assert.InRange(delay, TimeSpan.FromSeconds(5), TimeSpan.FromMilliseconds(5500));
    }

    [Fact]
    public async Task ResolverHandsOutNoIpv6WhileTheFirewallBlocksIt()
    {
        try
        {
            AppDnsResolver.SetFirewallState(true, blockIpv6: true);
            var addresses = await AppDnsResolver.ResolveAsync("localhost");
            Assert.NotEmpty(addresses);
            Assert.All(addresses, a => Assert.Equal(AddressFamily.InterNetwork, a.AddressFamily));
        }
        finally
        {
            AppDnsResolver.SetFirewallState(false, false);
        }
    }
}
