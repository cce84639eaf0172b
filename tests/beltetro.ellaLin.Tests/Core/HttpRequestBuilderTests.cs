using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Tests.CoreVpn;
using CommunityToolkit.Mvvm.Messaging;
using Xunit;

namespace beltetro.ellaLin.Tests.Core;

[Collection(nameof(CoreVpnSetup))]
public class HttpRequestBuilderTests
{
    public HttpRequestBuilderTests() => CoreVpnSetup.Ensure();

    [Fact]
    public async Task A_builder_from_the_factory_reports_a_dropped_request_and_sends_again_after_Create()
    {
        var calls = 0;
        using var api = new LocalApi(_ => ++calls == 1 ? null : (200, "pong"));
        var failures = new List<ApiRequestFailedMessage>();
        WeakReferenceMessenger.Default.Register<ApiRequestFailedMessage>(failures, (_, m) => failures.Add(m));
        try
        {
            // As the services retry: one builder from the factory, Create() before each send.
            using var builder = ServiceLocator.HttpRequestBuilderFactory.Create();
            await Assert.ThrowsAsync<HttpRequestException>(() => builder.Create().Get("/api/ping.php?a=1").SendAsync());
            await Assert.ThrowsAsync<HttpRequestException>(() => builder.SendAsync());

            var response = await builder.Create().SetTimeout(TimeSpan.FromSeconds(5)).SendAsync();

            Assert.Equal("pong", await response.Content.ReadAsStringAsync());
            Assert.Equal(["GET /api/ping.php?a=1", "GET /api/ping.php?a=1"], api.Requests);
            var failure = Assert.Single(failures);
            Assert.Equal((api.Url + "api/ping.php?a=1", "GET"), (failure.Url, failure.Method));
        }
        finally
        {
            WeakReferenceMessenger.Default.UnregisterAll(failures);
        }
    }
}
