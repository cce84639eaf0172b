using System.Net;
using beltetro.ellaLin.Core.Helpers;
using beltetro.ellaLin.Core.Services;
using Xunit;

namespace beltetro.ellaLin.Tests.Core;

public class AppDnsResolverTests
{
    [Fact]
    public void QueryCarriesIdRecursionAndTheNameAsLabels()
    {
        byte[] query = AppDnsResolver.BuildQuery(0x1234, "vpn.example.", 28);

        byte[] expected =
        [
            0x12, 0x34, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0,
            3, (byte)'v', (byte)'p', (byte)'n', 7, .."example"u8, 0,
            0, 28, 0, 1,
        ];
        Assert.Equal(expected, query);
        Assert.Throws<ArgumentException>(() => AppDnsResolver.BuildQuery(1, "a..b", 1));
    }

    [Fact]
    public void ReplyGivesStatusAddressesAndTheLeastTtl()
    {
        byte[] question = AppDnsResolver.BuildQuery(0xBEEF, "vpn.example", 1);
        byte[] reply =
        [
            0xBE, 0xEF, 0x81, 0x80, 0, 1, 0, 3, 0, 0, 0, 0, .. question.AsSpan(12),
            // CNAME (TTL 600) pointing at a compressed name, then an A (TTL 300) and an AAAA (TTL 120).
            0xC0, 12, 0, 5, 0, 1, 0, 0, 0x02, 0x58, 0, 2, 0xC0, 16,
            0xC0, 16, 0, 1, 0, 1, 0, 0, 0x01, 0x2C, 0, 4, 10, 0, 0, 7,
            0xC0, 16, 0, 28, 0, 1, 0, 0, 0, 120, 0, 16, 0x20, 0x01, 0x0D, 0xB8, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 1,
        ];

        DnsAnswer answer = AppDnsResolver.ParseResponse(reply, 0xBEEF);

        Assert.Equal(DnsResponseStatus.NoError, answer.Status);
        Assert.Equal([IPAddress.Parse("10.0.0.7"), IPAddress.Parse("2001:db8::1")], answer.Addresses);
        Assert.Equal(120u, answer.TtlSeconds);

        reply[3] = 0x83; // NXDOMAIN
        Assert.Equal(DnsResponseStatus.NameError, AppDnsResolver.ParseResponse(reply, 0xBEEF).Status);
        reply[3] = 0x82; // SERVFAIL
        Assert.Equal(DnsResponseStatus.ServerFailure, AppDnsResolver.ParseResponse(reply, 0xBEEF).Status);
        reply[3] = 0x80; // a good reply to another query
        Assert.Equal(DnsResponseStatus.ServerFailure, AppDnsResolver.ParseResponse(reply, 0xBEEE).Status);
    }
}
