using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models;
using Xunit;

namespace beltetro.ellaLin.Tests.Core;

public class NetworkErrorClassifierTests
{
    private static HttpRequestException Wrapped(Exception inner) => new("send failed", inner);

    [Fact]
    public void SocketErrorsGiveTheirCategoryAndStage()
    {
        var dns = NetworkErrorClassifier.Classify(Wrapped(new SocketException((int)SocketError.HostNotFound)), null);
        Assert.Equal((ApiErrorCategory.DnsFailure, NetworkErrorClassifier.Stages.Dns, "HostNotFound"), (dns.Category, dns.Stage, dns.SocketErrorCode));

        var refused = NetworkErrorClassifier.Classify(Wrapped(new SocketException((int)SocketError.ConnectionRefused)), null);
        Assert.Equal((ApiErrorCategory.ConnectionRefused, NetworkErrorClassifier.Stages.TcpConnect), (refused.Category, refused.Stage));

        // A reset under a TLS failure is still a reset, placed in the handshake.
        var reset = NetworkErrorClassifier.Classify(
            Wrapped(new AuthenticationException("handshake", new IOException("io", new SocketException((int)SocketError.ConnectionReset)))), null);
        Assert.Equal((ApiErrorCategory.ConnectionReset, NetworkErrorClassifier.Stages.TlsHandshake), (reset.Category, reset.Stage));

        var tls = NetworkErrorClassifier.Classify(Wrapped(new AuthenticationException("outer", new Exception("bad certificate"))), null);
        Assert.Equal((ApiErrorCategory.TlsFailure, "bad certificate"), (tls.Category, tls.TlsError));

        Assert.Equal(ApiErrorCategory.ServerError, NetworkErrorClassifier.Classify(new IOException("closed"), null).Category);
    }

    [Fact]
    public void CancellationIsTheUsersOnlyWhenTheirTokenWasCancelled()
    {
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();

        var byUser = NetworkErrorClassifier.Classify(new TaskCanceledException(), cancelled.Token);
        Assert.Equal((ApiErrorCategory.Cancelled, true), (byUser.Category, byUser.Cancelled));

        var timedOut = NetworkErrorClassifier.Classify(new TaskCanceledException(), CancellationToken.None);
        Assert.Equal((ApiErrorCategory.OperationTimeout, false), (timedOut.Category, timedOut.Cancelled));
    }
}
