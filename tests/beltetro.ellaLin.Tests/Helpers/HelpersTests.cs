using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using beltetro.ellaLin.Helpers;

namespace beltetro.ellaLin.Tests.Helpers;

public class HelpersTests
{
    private record Sample(string Status, int Count);

    [Fact]
    public async Task ResponseParser_BindsIgnoringCase_DecodesByCharset_AndRejectsBadJson()
    {
        Assert.Equal(new Sample("ok", 2), ResponseParser.Deserialize<Sample>("{\"STATUS\":\"ok\",\"count\":2}"));
        Assert.Null(ResponseParser.Deserialize<Sample>("{not json"));
        Assert.ThrowsAny<Exception>(() => ResponseParser.Deserialize<Sample>("{not json", throwException: true));

        var response = new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new ByteArrayContent(Encoding.Unicode.GetBytes("{\"status\":\"привет\",\"count\":1}"))
        };
        response.Content.Headers.ContentType = new("application/json") { CharSet = "\"utf-16\"" };
        Assert.Equal("привет", (await ResponseParser.DeserializeAsync<Sample>(response))?.Status);
    }

    [Theory]
    [InlineData("user@example.com", true)]
    [InlineData("user@", false)]
    [InlineData("User <user@example.com>", false)]
    public void ValidationHelper_IsEmail(string input, bool expected) => Assert.Equal(expected, ValidationHelper.IsEmail(input));

    [Theory]
    [InlineData("10.0.0.1", true)]
    [InlineData("10.1", false)]
    [InlineData("::1", true)]
    [InlineData("dns.example.org", true)]
    [InlineData("localhost", false)]
    [InlineData("1.2.3", false)]
    public void ValidationHelper_IsValidIpOrHostname(string input, bool expected) => Assert.Equal(expected, ValidationHelper.IsValidIpOrHostname(input));

    [Fact]
    public void ValidationHelper_PortsAndEffectiveDns()
    {
        Assert.True(ValidationHelper.IsValidPort("65535"));
        Assert.False(ValidationHelper.IsValidPort("0"));
        Assert.False(ValidationHelper.IsValidPort("+80"));
        Assert.False(ValidationHelper.IsValidPort("65536"));
        Assert.Equal("9.9.9.9", ValidationHelper.GetEffectiveDnsServer(" 9.9.9.9 ".Trim()));
        Assert.Equal("1.1.1.1", ValidationHelper.GetEffectiveDnsServer("not a host"));
    }

    [Theory]
    [InlineData("https://mail.google.com", "mail.g-e.com")]
    [InlineData("a.mirror.cdn.example", "a.m-r.cdn.example")]
    [InlineData("localhost", "localhost")]
    [InlineData(" ", "")]
    public void DomainMasker_MasksMiddleLabelsOnly(string domain, string expected) => Assert.Equal(expected, DomainMasker.Mask(domain));

    [Fact]
    public void RemoteConfigTtlResolver_FrequencyAndDueRule()
    {
        Assert.Equal(120, RemoteConfigTtlResolver.ResolveUpdateFrequencySeconds(" 120 "));
        Assert.Equal(3600, RemoteConfigTtlResolver.ResolveUpdateFrequencySeconds("-5"));
        Assert.Equal(3600, RemoteConfigTtlResolver.ResolveUpdateFrequencySeconds("1e3"));
        Assert.True(RemoteConfigTtlResolver.ShouldFetch(false, long.MaxValue, 0));
        Assert.True(RemoteConfigTtlResolver.ShouldFetch(true, 100, 100));
        Assert.False(RemoteConfigTtlResolver.ShouldFetch(true, 101, 100));
        Assert.Equal(1_700_003_600, RemoteConfigTtlResolver.NextAllowedFetchUnixSeconds(1_700_000_000, 3600));
    }

    [Theory]
    [InlineData("{\"group1\":\"a.example.com\",\"group2\":\"https://b.example.com/x/?q=1\"}", 2, "https://b.example.com/x")]
    [InlineData("{\"group1\":\"a.example.com\"}", 1, "https://a.example.com")]
    [InlineData("{\"group1\":\"a.example.com\"}", 3, "")]
    [InlineData("legacy.example.com/", 1, "https://legacy.example.com")]
    [InlineData("https://user:pw@a.example.com", 1, "")]
    [InlineData("ftp://a.example.com", 1, "")]
    [InlineData("intranet", 1, "")]
    [InlineData("http://localhost:5000", 1, "http://localhost:5000")]
    public void RemoteDomainResolver_ExtractsAndNormalizes(string domains, int group, string expected)
        => Assert.Equal(expected, RemoteDomainResolver.ExtractDomainForGroup(domains, group));

    [Fact]
    public void RemoteDomainResolver_JoinUrl_UsesOneSeparator()
    {
        Assert.Equal("https://a.example.com/api/serverlist.php", RemoteDomainResolver.JoinUrl("a.example.com/", "/api/serverlist.php"));
        Assert.Equal("/api.php", RemoteDomainResolver.JoinUrl("", "api.php"));
    }

    [Fact]
    public void NetworkErrorMessageBuilder_PicksKeyByCause()
    {
        Assert.Equal("ConnectionResetErrorString", NetworkErrorMessageBuilder.BuildSocketErrorParts(SocketError.ConnectionReset, "x").ResourceKey);
        Assert.Equal("DnsResolveErrorString", NetworkErrorMessageBuilder.BuildSocketErrorParts(SocketError.TryAgain, "x").ResourceKey);
        Assert.Equal(new("GenericConnectionErrorPrefixString", "Can't connect to API server: x"),
            NetworkErrorMessageBuilder.BuildSocketErrorParts(SocketError.ConnectionRefused, "x"));
        Assert.Equal("Server returned error 503", NetworkErrorMessageBuilder.BuildHttpErrorParts(503, "").Fallback);
        Assert.EndsWith(": boom", NetworkErrorMessageBuilder.BuildTlsErrorParts("boom").Fallback);
    }

    [Fact]
    public void ApiErrorTitleFormatter_AppendsPathOnce()
    {
        Assert.Equal("Error (/api/tariffs.php)", ApiErrorTitleFormatter.WithEndpoint("Error", "https://h.example/api/tariffs.php?x=1"));
        Assert.Equal("Error (/a)", ApiErrorTitleFormatter.WithEndpoint("Error (/a)", "/b"));
        Assert.Equal("api.php", ApiErrorTitleFormatter.WithEndpoint(" ", "api.php#top"));
        Assert.Equal("Error", ApiErrorTitleFormatter.WithEndpoint("Error", ""));
    }

    [Fact]
    public void JsonFileHelper_WritesAndReads_AndBadFileGivesDefault()
    {
        var dir = Path.Combine(Path.GetTempPath(), "jfh-" + Guid.NewGuid().ToString("N"));
        try
        {
            JsonFileHelper.WriteJson(new Sample("ok", 3), dir, "a.json");
            Assert.Equal(new Sample("ok", 3), JsonFileHelper.ReadJson<Sample>(dir, "a.json"));

            Assert.Null(JsonFileHelper.ReadJson<Sample>(dir, "missing.json"));
            Assert.True(File.Exists(Path.Combine(dir, "missing.json")));

            File.WriteAllText(Path.Combine(dir, "bad.json"), "{");
            Assert.Null(JsonFileHelper.ReadJson<Sample>(dir, "bad.json"));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
