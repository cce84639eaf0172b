using System.Net;
using System.Net.Sockets;
using VpnManager.Abstracts.Entities;
using VpnManager.Utilities.Enums;
using VpnManager.XRay.Core;
using VpnManager.XRay.Core.EventArgs;
using VpnManager.XRay.Infrastructure;
using Xunit;

namespace beltetro.ellaLin.Tests.XRay;

/// <summary>
/// VlessClientHe as VpnService builds it: xray.exe and leaf.exe from one folder, the configs the
/// providers wrote and the loopback endpoint. The binaries are shell scripts that note their
/// arguments; routes and WinTUN are Windows-only, so the session runs here on Linux only.
/// </summary>
public class VlessClientTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("xray").FullName;
    private readonly List<SocketErrorEventArgs> _errors = new();
    private readonly TaskCompletionSource _disconnected = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private string PathOf(string name) => Path.Combine(_dir, name);

    private VlessClientHe NewClient(string xrayBody = "exec sleep 30")
    {
        foreach (var (name, body) in new[] { ("xray.exe", xrayBody), ("leaf.exe", "exec sleep 30") })
        {
            File.WriteAllText(PathOf(name), "#!/bin/sh\necho \"$@\" >> \"$0.args\"\n" + body + "\n");
            File.SetUnixFileMode(PathOf(name), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        File.WriteAllText(PathOf("xray_config.json"), "{}");
        File.WriteAllText(PathOf("leaf.conf"), "[General]\ntun = beltetroVPN, 10.9.9.2, 255.255.255.0, 10.9.9.1, 1500\n");

        var client = new VlessClientHe(PathOf("xray.exe"), PathOf("leaf.exe"));
        client.ErrorOccured += (_, e) => _errors.Add(e);
        client.StateReceived += (_, state) => { if (state == VpnState.Disconnected) _disconnected.TrySetResult(); };
        return client;
    }

    private XRayConfig NewConfig(string serverIp = "127.0.0.1")
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        return new XRayConfig
        {
            ConfigPath = PathOf("xray_config.json"), LeafConfigPath = PathOf("leaf.conf"), LocalIp = "127.0.0.1", LocalPort = port,
            ServerIp = serverIp, TunGateway = "10.9.9.1", WintunNetworkInterfaceName = "beltetroVPN"
        };
    }

    [Theory]
    [InlineData("leaf exited unexpectedly with code 1. Failed to create route 0.0.0.0: 87", XRayConnectError.TunnelFailed)]
    [InlineData("Failed to create route 0.0.0.0: 87", XRayConnectError.RoutingFailed)]
    [InlineData("XRay outbound tunnel did not become ready within 20000ms.", XRayConnectError.ServerUnreachable)]
    [InlineData("WinTun interface was not created in time (12000ms).", XRayConnectError.AdapterFailed)]
    [InlineData("XRay SOCKS proxy did not become ready within 15000ms on 127.0.0.1:1.", XRayConnectError.EngineFailed)]
    public void Classify_FirstMatchingRuleWins(string message, string code)
    {
        Assert.Equal(code, XRayConnectError.Classify(new InvalidOperationException(message)));
        Assert.Equal(XRayConnectError.FilesMissing, XRayConnectError.Classify(new FileNotFoundException("x")));
        Assert.Equal("FAILED TO CONNECT|UNKNOWN|", XRayConnectError.BuildPayload(null));
    }

    [Fact]
    public void Connect_WithoutServerIp_ReportsConfigInvalidAtOnce()
    {
        var client = NewClient();
        client.Connect(NewConfig(serverIp: " "), CancellationToken.None);

        var error = Assert.Single(_errors);
        Assert.Equal(ManagementSocketError.ConnectionFail, error.Error);
        Assert.Equal("FAILED TO CONNECT|CONFIG_INVALID|XRay server IP is required.", error.Message);
        Assert.Equal(VpnState.Disconnected, client.State);
    }

    [Fact]
    public async Task Connect_AsVpnServiceSetsItUp_MissingPersistentAdapter_FailsOnceBeforeXrayStarts()
    {
        if (!OperatingSystem.IsLinux()) return;
        var client = NewClient();
        client.PersistentAdapterName = "beltetroVPN";
        client.Connect(NewConfig(), CancellationToken.None);

        await _disconnected.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.StartsWith("FAILED TO CONNECT|ADAPTER_FAILED|Persistent adapter 'beltetroVPN' was not found", Assert.Single(_errors).Message);
        Assert.False(File.Exists(PathOf("xray.exe.args")));
    }

    [Fact]
    public async Task Connect_XrayExitingAtStart_IsRetriedOnce_ThenReportedAsEngineFailed()
    {
        if (!OperatingSystem.IsLinux()) return;
        var client = NewClient("echo 'Failed to start: invalid config' >&2\nexit 23");
        var config = NewConfig();
        client.Connect(config, CancellationToken.None);

        await _disconnected.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.StartsWith("FAILED TO CONNECT|ENGINE_FAILED|xray exited immediately with code 23", Assert.Single(_errors).Message);
        Assert.Equal(new[] { "-c " + config.ConfigPath, "-c " + config.ConfigPath }, File.ReadAllLines(PathOf("xray.exe.args")));
        Assert.False(File.Exists(PathOf("leaf.exe.args")));
    }

    [Fact]
    public async Task Connect_ProbesXrayOutboundThroughCallersSocksEndpoint_BeforeLeafStarts()
    {
        if (!OperatingSystem.IsLinux()) return;
        var client = NewClient();
        var config = NewConfig();
        using var cts = new CancellationTokenSource();
        client.Connect(config, cts.Token);

        // The listener comes up once xray runs, as xray's SOCKS inbound would.
        while (!File.Exists(PathOf("xray.exe.args"))) await Task.Delay(50);
        var listener = new TcpListener(IPAddress.Parse(config.LocalIp!), config.LocalPort);
        listener.Start();
        byte[]? greeting = null, request = new byte[10];
        while (greeting == null)
        {
            using var socks = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(20));
            var stream = socks.GetStream();
            var buffer = new byte[3];
            if (await stream.ReadAtLeastAsync(buffer, 3, throwOnEndOfStream: false) < 3) continue; // the readiness probe
            await stream.WriteAsync(new byte[] { 5, 0 });
            await stream.ReadExactlyAsync(request);
            Assert.False(File.Exists(PathOf("leaf.exe.args")));
            await stream.WriteAsync(new byte[] { 5, 0, 0, 1, 0, 0, 0, 0, 0, 0 });
            greeting = buffer;
        }
        listener.Stop();

        while (!File.Exists(PathOf("leaf.exe.args"))) await Task.Delay(50);
        cts.Cancel();
        await _disconnected.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal(new byte[] { 5, 1, 0 }, greeting);
        Assert.Equal(new byte[] { 5, 1, 0, 1 }, request[..4]);
        Assert.Equal("-c " + config.LeafConfigPath, File.ReadAllText(PathOf("leaf.exe.args")).Trim());
        Assert.Empty(_errors);
    }

    [Fact]
    public async Task Connect_WhileAnEarlierConnectIsStarting_StopsTheEarlierXray()
    {
        if (!OperatingSystem.IsLinux()) return;
        var client = NewClient("echo $$ >> \"$0.pid\"\nexec sleep 30");
        client.Connect(NewConfig(), CancellationToken.None);
        while (!File.Exists(PathOf("xray.exe.pid"))) await Task.Delay(50);

        client.Connect(NewConfig(), CancellationToken.None);
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (File.ReadAllLines(PathOf("xray.exe.pid")).Length < 2 && DateTime.UtcNow < deadline) await Task.Delay(50);
        var pids = File.ReadAllLines(PathOf("xray.exe.pid"));
        client.Disconnect();
        await _disconnected.Task.WaitAsync(TimeSpan.FromSeconds(20));

        Assert.Equal(2, pids.Length);
        Assert.False(Directory.Exists("/proc/" + pids[0]));
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);
}
