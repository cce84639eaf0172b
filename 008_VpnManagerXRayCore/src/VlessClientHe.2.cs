/*
 * Runs a VLESS tunnel on Windows by starting two child processes, xray and then leaf, each from
 * its own config file. Before any route changes it waits for the xray SOCKS listener and for a
 * CONNECT through it, then waits for a WinTun adapter. It pins /32 routes for the server and pool
 * IPs to the physical gateway, installs two /1 routes through the tunnel gateway, and requires raw
 * TCP plus DNS to work before reporting Connected. Startup runs on a background task for up to
 * five attempts, cleaning up after each failed one. Once connected, a debounced network-change
 * handler moves the pinned routes to a new gateway, and a periodic HTTP check disconnects after
 * three straight failures.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Sockets;
using System.Diagnostics;
using System.Runtime.InteropServices;
using VpnManager.Abstracts;
using VpnManager.Abstracts.Entities;
using VpnManager.XRay.Infrastructure;
using VpnManager.XRay.Core.Utilities;
using VpnManager.Utilities;
using VpnManager.Utilities.Enums;
using ILogger = VpnManager.Abstracts.Interfaces.ILogger;

namespace VpnManager.XRay.Core;

public class VlessClientHe : VpnClient<XRayConfig>
{
    public delegate Task LogDelegate(string message, string? fileName = null, bool prefix = true);

    // Error codes for CreateIpForwardEntry
    private const uint RouteAlreadyExists = 5010;
    /// <summary>
    /// RemoveRoute treats these two codes, like zero, as nothing to remove and does not log a
    /// warning for them.
    /// </summary>
    private const uint RouteFileNotFound = 2;
    private const uint RouteNotFound = 1168;

    // Any single successful attempt is sufficient.
    private const int TrafficValidationAttempts = 3;
    /// <summary>
    /// Pause after each failed validation attempt. If every raw probe times out, startup validation
    /// takes about 2000 warm-up + 3 × (3 × 4000 + 1500) = 42500ms before it gives up.
    /// </summary>
    private const int TrafficValidationDelayMs = 1500;
    private const int TrafficValidationTimeoutMs = 4000;
    private const int TrafficValidationWarmupDelayMs = 2000;
    /// <summary>
    /// Per-URL limit for the health check. With three URLs, one failing round can take up to 45
    /// seconds.
    /// </summary>
    private const int HttpValidationTimeoutMs = 15000;
    /// <summary>
    /// Discovery polls once per StartupRetryDelayMs, so there are about twelve polls before the
    /// timeout.
    /// </summary>
    private const int WinTunDiscoveryTimeoutMs = 12000;
    private const int StartupRetryDelayMs = 1000;
    /// <summary>
    /// Attempts 2 to 5 each begin with a StartupRetryDelayMs pause, so five failures spend 4 ×
    /// 1000ms in these pauses alone.
    /// </summary>
    private const int StartupAttemptCount = 5;
    private const int XRaySocksReadyTimeoutMs = 15000;
    /// <summary>
    /// Also serves as the connect window for each SOCKS probe and as the early-exit window in
    /// StartBackgroundProcess.
    /// </summary>
    private const int XRaySocksReadyPollMs = 300;
    /// <summary>
    /// Limit for proving that xray can open an outbound CONNECT. This runs before any routes
    /// change, so the probe uses the physical default route.
    /// </summary>
    private const int XRayOutboundReadyTimeoutMs = 20000;

    // IANA ifType 53 (proprietary virtual), not defined in NetworkInterfaceType.
    private const NetworkInterfaceType PropVirtualInterfaceType = (NetworkInterfaceType)53;

    // Multi-target connectivity check: any one passing is sufficient.
    private static readonly (string Host, int Port)[] TrafficValidationEndpoints =
    {
        ("1.1.1.1", 443),
        ("1.0.0.1", 443),
        ("9.9.9.9", 443)
    };

    /// <summary>
    /// Resolved through the system resolver. One host returning at least one IPv4 address is
    /// enough.
    /// </summary>
    private static readonly string[] DnsValidationHosts =
    {
        "www.microsoft.com",
        "cloudflare.com",
        "www.gstatic.com"
    };

    /// <summary>
    /// Read only by the periodic health check. The first URL that returns a success status ends the
    /// round.
    /// </summary>
    private static readonly string[] HttpValidationUrls =
    {
        "https://www.msftconnecttest.com/connecttest.txt",
        "https://www.gstatic.com/generate_204",
        "https://cp.cloudflare.com/generate_204"
    };

    /// <summary>
    /// The executable's folder becomes the child's working directory in StartBackgroundProcess.
    /// </summary>
    private readonly string _xrayExePath;
    private readonly string _leafExePath;

    /// <summary>
    /// Backing field for State. Disconnect reads it directly so it can return early without going
    /// through the setter.
    /// </summary>
    private VpnState _state;
    /// <summary>
    /// Set by Connect and cleared at the end of Disconnect. While it is null, network changes and
    /// PrepareTunnelRoutes do nothing.
    /// </summary>
    private XRayConfig? _config;
    private Process? _xrayProcess;
    private Process? _leafProcess;
    /// <summary>
    /// Physical next hop for the pinned /32 routes. Captured in Connect and replaced during a
    /// network handover.
    /// </summary>
    private string? _realGateway;
    private uint    _realIndex;
    /// <summary>
    /// Zero means no WinTun adapter has been resolved yet. CleanupFailedStartupAttempt then skips
    /// removing the /1 routes.
    /// </summary>
    private uint    _tunIndex;

    // IPs that currently hold a physical-gateway /32 route for the VLESS
    // server and its pool. One entry per DISTINCT IP. Null when no such
    // routes are currently held.
    private List<string>? _poolRouteIps;

    /// <summary>
    /// The logger is optional. Without one, Log writes to the console with a [VLESS] prefix and
    /// child-process output is dropped.
    /// </summary>
    public VlessClientHe(string xrayExePath, string leafExePath, ILogger? logger = null)
    {
        _xrayExePath = xrayExePath;
        _leafExePath = leafExePath;
        _logger = logger;
    }

    public override int BytesStatsInterval { set => _test = value; }
    public override VpnState State
    {
        get => _state;
        set
        {
            // Suppress a late Active event while a disconnect is in progress
            if (_state == VpnState.Disconnecting && value.IsActive())
                return;

            // Setting the same state twice raises nothing, so subscribers see one event per real
            // transition.
            if (_state == value) return;
            _state = value;
            // Raised on whichever thread set the state. For Connected and most disconnects that is
            // a thread-pool task, not the caller's thread.
            StateReceived?.Invoke(this, State);
        }
    }

    public override event EventHandler<VpnState>? StateReceived;
    /// <summary>
    /// Raised only through ReportError, which logs the same message first.
    /// </summary>
    public event EventHandler<EventArgs.SocketErrorEventArgs>? ErrorOccured;
    public override event EventHandler<BytesResponseEventArgs>? BytesReceived;

    /// <summary>
    /// Debounce source for network-change events. It is replaced on each event and cancelled by
    /// Disconnect, both under _routeLock.
    /// </summary>
    private CancellationTokenSource? _networkChangeCts;
    /// <summary>
    /// Linked to the caller's token, so startup stops when either the caller cancels or Disconnect
    /// cancels this source.
    /// </summary>
    private CancellationTokenSource? _connectCts;

    /// <summary>
    /// _ctsLock guards swapping _connectCts. _routeLock guards the debounce source and serializes a
    /// route rewrite in HandleNetworkChange against Disconnect.
    /// </summary>
    private readonly object _ctsLock = new();
    private readonly object _routeLock = new();

    /// <summary>
    /// Returns as soon as the synchronous checks pass, because the real startup runs on a
    /// background task. Callers learn the outcome from StateReceived and ErrorOccured, not from the
    /// return.
    /// </summary>
    public override void Connect(XRayConfig config, CancellationToken cancellationToken)
    {
        try
        {
            // Set before validation, so a config that fails the checks below still moves from
            // Connecting to Disconnected.
            State = VpnState.Connecting;

            // Cleared so that process exits in this new session are reported again as errors.
            _disconnectRequested = false;

            lock (_ctsLock)
            {
                // Any source left by an earlier Connect is disposed before its replacement is
                // created.
                _connectCts?.Dispose();
                _connectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            }

            var token = _connectCts.Token;

            // The physical interface is read before any routes change, so its gateway is still the
            // real one.
            var networkInterface = NetworkInterfaceUtils.GetCurrentNetworkInterface();

            // Throws into the outer catch, which reports the error without starting any process.
            if (string.IsNullOrWhiteSpace(config.ServerIp))
                throw new InvalidOperationException("XRay server IP is required.");

            // Disconnect checks that _config and _realGateway are non-null before it removes
            // routes, so they are stored before the background task starts.
            _config = config;
            _realGateway = NetworkInterfaceUtils.GetInterfaceGateway(networkInterface);
            _realIndex = NetworkInterfaceUtils.GetInterfaceIndex(networkInterface);

            Log(
                $"Current Network Interface: {networkInterface.Name} - {networkInterface.Description} | Gateway: {_realGateway} | Index: {_realIndex}");

            // Fire-and-forget. Every exception is handled inside the lambda, because nothing
            // awaits this task.
            _ = Task.Run(
                async () =>
                {
                    try
                    {
                        await EstablishConnectionWithRetryAsync(config, token);
                        // Monitoring and health checks start only after a fully validated
                        // connection.
                        StartNetworkMonitoring();
                        StartHealthChecks();
                    }
                    catch (OperationCanceledException)
                    {
                        Log("Connection cancelled");
                        // A Disconnect call has already started its own teardown. Only a
                        // cancellation from the caller's token needs a Disconnect here.
                        if (!_disconnectRequested)
                            Disconnect();
                    }
                    catch (Exception ex)
                    {
                        ReportError(0, $"FAILED TO CONNECT: VLESS tunnel validation failed. {ex.Message}", ex);
                        // Reached after all five startup attempts fail, or when monitoring setup
                        // throws.
                        Disconnect();
                    }
                });
        }
        catch (Exception e)
        {
            // Covers failures before the background task starts. No routes exist yet, so only the
            // processes need stopping.
            KillProcess(_xrayProcess);
            KillProcess(_leafProcess);

            State = VpnState.Disconnected;
            Log($"Connection failed with exception: {e.Message}\n{e.StackTrace}");
            ReportError(0, $"FAILED TO CONNECT: VLESS startup failed. {e.Message}", e);
        }
    }

    // Set when a disconnect was requested, so process exits during shutdown are not reported as errors.
    private volatile bool _disconnectRequested;

    /// <summary>
    /// Can run from the caller, the startup task, Process_Exited, the health loop or the
    /// post-handover check. The early return makes repeated calls cheap. Monitoring and
    /// cancellation stop before any route is removed.
    /// </summary>
    public override void Disconnect()
    {
        if (_state == VpnState.Disconnected)
            return;

        _disconnectRequested = true;
        // Unsubscribed first so the route removal below does not start a handover.
        NetworkChange.NetworkAddressChanged -= OnNetworkChanged;

        _healthCheckCts?.Cancel();
        _healthCheckCts?.Dispose();
        _healthCheckCts = null;

        // Taken under _routeLock, so this waits for a HandleNetworkChange already rewriting routes
        // to finish before routes are torn down.
        lock (_routeLock)
        {
            _networkChangeCts?.Cancel();
            _networkChangeCts?.Dispose();
            _networkChangeCts = null;
        }

        lock (_ctsLock)
        {
            // Only cancelled here, not disposed. The next Connect disposes it.
            if (_connectCts is { IsCancellationRequested: false })
            {
                Log("Cancelling ongoing connection...");
                _connectCts.Cancel();
            }
        }

        // Without a config or gateway, no routing state was recorded, so the routes and ipconfig
        // /renew are skipped.
        if (_config is null || _realGateway is null)
        {
            KillProcess(_xrayProcess);
            KillProcess(_leafProcess);
            State = VpnState.Disconnected;
            return;
        }

        try
        {
            // While Disconnecting, the State setter ignores a late active value from the startup
            // task.
            State = VpnState.Disconnecting;

            // Teardown runs in reverse install order: first the /1 tunnel routes, then the
            // physical /32 pins.
            RemoveRoute("0.0.0.0", 1, _config.TunGateway, _tunIndex);
            RemoveRoute("128.0.0.0", 1, _config.TunGateway, _tunIndex);
            RemovePhysicalRoutesForServer(_realGateway, _realIndex);
        }
        catch (Exception e)
        {
            Log($"Disconnect failed with exception: {e.Message}\n{e.StackTrace}");
        }
        finally
        {
            // In finally, so processes stop even if a route removal throws. KillProcess detaches
            // Exited first, so these kills do not re-enter Disconnect.
            KillProcess(_xrayProcess);
            KillProcess(_leafProcess);

            _xrayProcess = null;
            _leafProcess = null;

            // Blocks until ipconfig exits and has no timeout.
            RenewIpConfig();

            _config = null;

            State = VpnState.Disconnected;
        }
    }

    /// <summary>
    /// Re-sends the current state even when it has not changed, which the State setter would
    /// suppress.
    /// </summary>
    public override void RequestState()
    {
        StateReceived?.Invoke(this, State);
    }

    public override void Dispose()
    {
    }

    /// <summary>
    /// Each attempt runs the whole pipeline: free the local port, start xray, wait for SOCKS, probe
    /// outbound, start leaf, find WinTun, pin server routes, install tunnel routes, then validate
    /// traffic. A failure cleans up with ipconfig /renew and retries. A cancellation cleans up
    /// without renewing and rethrows.
    /// </summary>
    private async Task EstablishConnectionWithRetryAsync(XRayConfig config, CancellationToken token)
    {
        // Rethrown after the last attempt, so the caller sees the final failure's message.
        Exception? lastError = null;

        for (var attempt = 1; attempt <= StartupAttemptCount; attempt++)
        {
            token.ThrowIfCancellationRequested();

            try
            {
                if (attempt > 1)
                {
                    Log($"Retrying VLESS startup ({attempt}/{StartupAttemptCount}) after a failed initial attempt.");
                    await Task.Delay(StartupRetryDelayMs, token);
                }

                // Waits up to 5000ms for the port to become bindable, in case a previous xray
                // still holds it.
                await WaitForPortToBeReleasedAsync(config.LocalPort, 5000, token);

                // Stored right away so cleanup and ThrowIfBackgroundProcessesExited can find it.
                _xrayProcess = StartBackgroundProcess(_xrayExePath, config.ConfigPath);
                await WaitForXRaySocksReadyAsync(config, token);

                await WaitForXRayOutboundReadyAsync(config, token);

                _leafProcess = StartBackgroundProcess(_leafExePath, config.LeafConfigPath);
                // Includes adapters that are down, which shows in the log whether leaf created an
                // adapter that is not up yet.
                LogMatchingTunAdapters("After leaf start", config.WintunNetworkInterfaceName, includeOnlyUp: false);
                var vpnInterface = await WaitForWinTunInterfaceAsync(config.WintunNetworkInterfaceName, token);
                // From here on, cleanup removes the /1 routes on this index.
                _tunIndex = NetworkInterfaceUtils.GetInterfaceIndex(vpnInterface);
                Log($"WinTun NI: {FormatTunAdapterDetails(vpnInterface)} | Index: {_tunIndex}");
                // Only logged. The result does not affect startup.
                var networkProfileName = TryGetNetworkProfileName(vpnInterface.Name);
                if (!string.IsNullOrWhiteSpace(networkProfileName))
                    Log($"Windows network profile for '{vpnInterface.Name}': {networkProfileName}");

                token.ThrowIfCancellationRequested();

                // Add the physical-gateway routes for EVERY VPN server IP
                // before we replace the default route. Otherwise the
                // first /1 default-route update would black-hole the XRay
                // process's own connection to the pool.
                AddPhysicalRoutesForServer(config);

                // Now promote the tunnel to the default route for all other traffic.
                PrepareTunnelRoutes();

                token.ThrowIfCancellationRequested();

                // Runs after the route changes, so the probes go through the tunnel.
                await RunStartupTrafficValidationAsync(token);

                State = VpnState.Connected;
                // Connection succeeded — break out of retry loop
                return;
            }
            catch (OperationCanceledException)
            {
                // Don't retry on user-initiated cancellation
                CleanupFailedStartupAttempt(config, renewIpConfig: false);
                // Cleanup skips ipconfig /renew here. The Connect task's handler decides whether
                // to call Disconnect.
                throw;
            }
            catch (Exception ex)
            {
                lastError = ex;
                Log($"VLESS startup attempt {attempt}/{StartupAttemptCount} failed: {ex.Message}");

                // Clean up anything set up by this attempt before retrying.
                CleanupFailedStartupAttempt(config);
            }
        }

        // Each failed pass sets lastError, so the fallback is reached only if the loop body never
        // runs.
        throw lastError ?? new InvalidOperationException("VLESS startup failed for an unknown reason.");
    }

    /// <summary>
    /// Checks once immediately, then polls every second until the deadline. The deadline is checked
    /// before each sleep, so the last poll can fall just past it. An ambiguous match throws from
    /// FindWinTunInterface and ends the attempt instead of waiting.
    /// </summary>
    private async Task<NetworkInterface> WaitForWinTunInterfaceAsync(string? preferredName, CancellationToken token)
    {
        Log($"Looking for WinTun. PreferredName='{preferredName ?? "<none>"}'");

        var timeoutAt = DateTime.UtcNow.AddMilliseconds(WinTunDiscoveryTimeoutMs);
        var adapter = FindWinTunInterface(preferredName, out var matchingAdapters);
        LogMatchingTunAdapters("Current WinTun discovery snapshot", preferredName, includeOnlyUp: true, matchingAdapters);

        while (adapter == null)
        {
            token.ThrowIfCancellationRequested();

            if (DateTime.UtcNow >= timeoutAt)
                throw new TimeoutException($"WinTun interface was not created in time ({WinTunDiscoveryTimeoutMs}ms).");

            Log("WinTun interface not found, retrying in 1s...");
            await Task.Delay(StartupRetryDelayMs, token);

            adapter = FindWinTunInterface(preferredName, out matchingAdapters);
            LogMatchingTunAdapters("WinTun retry snapshot", preferredName, includeOnlyUp: true, matchingAdapters);
        }

        return adapter;
    }

    /// <summary>
    /// Each pass confirms xray is alive, then tries a TCP connect within 300ms and sleeps 300ms. A
    /// failed pass takes at most about 600ms.
    /// </summary>
    private async Task WaitForXRaySocksReadyAsync(XRayConfig config, CancellationToken token)
    {
        Log($"Waiting for XRay SOCKS proxy on {config.LocalIp}:{config.LocalPort}...");

        var timeoutAt = DateTime.UtcNow.AddMilliseconds(XRaySocksReadyTimeoutMs);

        while (DateTime.UtcNow < timeoutAt)
        {
            token.ThrowIfCancellationRequested();

            // Checked on every pass, so a crashed xray fails within one poll instead of waiting
            // out the 15 seconds.
            if (_xrayProcess == null || _xrayProcess.HasExited)
                throw new InvalidOperationException(
                    $"xray exited before SOCKS proxy became ready (exit code: {SafeGetExitCode(_xrayProcess)?.ToString() ?? "unknown"}).");

            try
            {
                using var client = new TcpClient(AddressFamily.InterNetwork);
                var connectTask  = client.ConnectAsync(IPAddress.Parse(config.LocalIp), config.LocalPort);
                // If the token is cancelled, the delay finishes first. The Task.Delay below then
                // throws the cancellation.
                var completed    = await Task.WhenAny(connectTask, Task.Delay(XRaySocksReadyPollMs, token));

                if (completed == connectTask && client.Connected)
                {
                    // Checked again after a successful connect, so readiness is reported only
                    // while xray is still running.
                    if (_xrayProcess == null || _xrayProcess.HasExited)
                        throw new InvalidOperationException(
                            $"xray exited before SOCKS proxy became ready (exit code: {SafeGetExitCode(_xrayProcess)?.ToString() ?? "unknown"}).");

                    Log("XRay SOCKS proxy is ready.");
                    return;
                }
            }
            catch (SocketException)
            {
                // Proxy is still starting — keep polling
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // Unexpected — keep polling
            }

            await Task.Delay(XRaySocksReadyPollMs, token);
        }

        throw new TimeoutException(
            $"XRay SOCKS proxy did not become ready within {XRaySocksReadyTimeoutMs}ms on {config.LocalIp}:{config.LocalPort}.");
    }

    /// <summary>
    /// Each pass opens a new SOCKS5 session and asks for a CONNECT to a fixed IPv4 address on port
    /// 443. Success means xray opened the outbound connection.
    /// </summary>
    private async Task WaitForXRayOutboundReadyAsync(XRayConfig config, CancellationToken token)
    {
        Log($"Probing XRay outbound VLESS tunnel via SOCKS5 on {config.LocalIp}:{config.LocalPort}...");

        var timeoutAt = DateTime.UtcNow.AddMilliseconds(XRayOutboundReadyTimeoutMs);

        while (DateTime.UtcNow < timeoutAt)
        {
            token.ThrowIfCancellationRequested();

            if (_xrayProcess == null || _xrayProcess.HasExited)
                throw new InvalidOperationException(
                    $"xray exited before outbound tunnel was ready (exit code: {SafeGetExitCode(_xrayProcess)?.ToString() ?? "unknown"}).");

            if (await CanConnectViaSocks5Async(
                    config.LocalIp,
                    config.LocalPort,
                    "1.1.1.1",
                    443,
                    token))
            {
                Log("XRay outbound tunnel is ready.");
                return;
            }

            await Task.Delay(XRaySocksReadyPollMs, token);
        }

        throw new TimeoutException(
            $"XRay outbound tunnel did not become ready within {XRayOutboundReadyTimeoutMs}ms.");
    }

    /// <summary>
    /// A minimal SOCKS5 client with no authentication. Any failure except cancellation returns
    /// false, including a proxyHost or targetHost that is not an IP literal.
    /// </summary>
    private static async Task<bool> CanConnectViaSocks5Async(
        string proxyHost,
        int proxyPort,
        string targetHost,
        int targetPort,
        CancellationToken token)
    {
        try
        {
            using var client = new TcpClient(AddressFamily.InterNetwork);
            // The connect gets the same 300ms window as the readiness poll.
            var connectTask = client.ConnectAsync(IPAddress.Parse(proxyHost), proxyPort);
            var completed = await Task.WhenAny(connectTask, Task.Delay(XRaySocksReadyPollMs, token));

            if (completed != connectTask || !client.Connected)
                return false;

            // Awaited so a faulted connect throws into the catch instead of going unnoticed.
            await connectTask;

            await using var stream = client.GetStream();

            // Greeting: version 5, one offered method, method 0 (no authentication).
            await stream.WriteAsync(new byte[] { 0x05, 0x01, 0x00 }, 0, 3, token);

            var greeting = new byte[2];
            await ReadExactAsync(stream, greeting, token);

            // The proxy must answer with version 5 and choose method 0. Any other choice ends the
            // probe with false.
            if (greeting[0] != 0x05 || greeting[1] != 0x00)
                return false;

            // The request below uses the IPv4 address type, which carries exactly four address
            // bytes.
            var addressBytes = IPAddress.Parse(targetHost).GetAddressBytes();

            // CONNECT request: version 5, command 1 (CONNECT), a reserved zero, address type 1
            // (IPv4), the address, then the port high byte first. Port 443 is 0x01BB, sent as
            // 0x01, 0xBB.
            var request = new byte[]
            {
                0x05, 0x01, 0x00, 0x01,
                addressBytes[0], addressBytes[1], addressBytes[2], addressBytes[3],
                (byte)(targetPort >> 8), (byte)(targetPort & 0xFF)
            };

            await stream.WriteAsync(request, 0, request.Length, token);

            // Only the version and reply code are read. Reply 0 means the proxy made the
            // connection, and the socket is discarded afterwards.
            var response = new byte[2];
            await ReadExactAsync(stream, response, token);

            return response[0] == 0x05 && response[1] == 0x00;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// ReadAsync can return fewer bytes than asked, so it loops until the buffer is full. A
    /// zero-byte read means the peer closed the connection.
    /// </summary>
    private static async Task ReadExactAsync(NetworkStream stream, byte[] buffer, CancellationToken token)
    {
        var offset = 0;

        while (offset < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer, offset, buffer.Length - offset, token);

            if (read == 0)
                throw new EndOfStreamException("SOCKS5 connection closed before all bytes were received.");

            offset += read;
        }
    }

    /// <summary>
    /// Undoes whatever stage an attempt reached. Each removal is either guarded or tolerates a
    /// missing route, so it can run at any point in the pipeline.
    /// </summary>
    private void CleanupFailedStartupAttempt(XRayConfig config, bool renewIpConfig = true)
    {
        try
        {
            // Remove the tunnel routes added so far (no-op if _tunIndex is 0).
            if (_tunIndex != 0)
            {
                RemoveRoute("0.0.0.0", 1, config.TunGateway, _tunIndex);
                RemoveRoute("128.0.0.0", 1, config.TunGateway, _tunIndex);
            }

            // Does nothing when _poolRouteIps is null, for example when the attempt failed before
            // the routes were pinned.
            if (!string.IsNullOrWhiteSpace(_realGateway) && _realIndex != 0)
                RemovePhysicalRoutesForServer(_realGateway, _realIndex);
        }
        catch (Exception e)
        {
            Log($"Failed to clean up startup attempt: {e.Message}");
        }
        finally
        {
            // Runs in finally, so processes stop and fields reset even if a route removal throws.
            // Resetting _tunIndex keeps the next attempt from removing routes on a stale adapter
            // index.
            KillProcess(_xrayProcess);
            KillProcess(_leafProcess);

            _xrayProcess = null;
            _leafProcess = null;
            _tunIndex = 0;

            // The cancellation path passes false and skips this.
            if (renewIpConfig)
                RenewIpConfig();
        }
    }

    /// <summary>
    /// Checks whether the port is free by briefly binding a loopback listener on it, retrying every
    /// 200ms. On timeout it only logs. If xray then cannot bind and exits, StartBackgroundProcess
    /// catches that.
    /// </summary>
    private async Task WaitForPortToBeReleasedAsync(int port, int timeoutMs, CancellationToken token)
    {
        var timeoutAt = DateTime.UtcNow.AddMilliseconds(timeoutMs);

        while (DateTime.UtcNow < timeoutAt)
        {
            token.ThrowIfCancellationRequested();

            try
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                listener.Stop();
                return;
            }
            catch (SocketException)
            {
                await Task.Delay(200, token);
            }
        }

        Log($"Warning: port {port} was not released within {timeoutMs}ms — proceeding anyway.");
    }

    /// <summary>
    /// True only when the pool list exists and has at least one entry.
    /// </summary>
    private static bool IsOptimalMode(XRayConfig config)
        => config.PoolServerIps is { Count: > 0 };

    /// <summary>
    /// Adds a /32 physical-gateway route for every distinct IP we want to
    /// keep outside the tunnel:
    ///   - the root <see cref="XRayConfig.ServerIp"/>;
    ///   - in optimal mode, additionally every unique IP in
    ///     <see cref="XRayConfig.PoolServerIps"/>.
    /// Without this, switching the tunnel to the new default would
    /// re-route XRay's own VLESS connection back into the WinTun interface,
    /// creating an infinite loop and breaking internet. After this method
    /// returns, <see cref="_poolRouteIps"/> MUST hold the exact list of
    /// distinct IPs we added so that <see cref="RemovePhysicalRoutesForServer"/>
    /// can delete the same set on disconnect (even if the config is mutated
    /// in the meantime).
    /// </summary>
    private void AddPhysicalRoutesForServer(XRayConfig config)
    {
        var targets = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(config.ServerIp) && seen.Add(config.ServerIp!))
            targets.Add(config.ServerIp!);

        if (IsOptimalMode(config))
        {
            foreach (var ip in config.PoolServerIps!)
            {
                if (!string.IsNullOrWhiteSpace(ip) && seen.Add(ip))
                    targets.Add(ip);
            }
        }

        Log($"Adding {targets.Count} physical-gateway route(s) for VLESS pool " +
            $"(optimal={IsOptimalMode(config)}): {string.Join(", ", targets)}");

        // Track what was actually added so a mid-loop failure does not leak
        // physical-gateway /32 routes.
        var added = new List<string>(targets.Count);

        try
        {
            foreach (var ip in targets)
            {
                // Metric 1 on the physical interface. Callers set _realGateway before they reach
                // this point.
                AddRoute(ip, 32, _realGateway!, _realIndex, 1);
                added.Add(ip);
            }
        }
        catch
        {
            // Best-effort rollback: remove every /32 we managed to add.
            foreach (var ip in added)
            {
                try { RemoveRoute(ip, 32, _realGateway!, _realIndex); }
                catch (Exception rbEx)
                {
                    Log($"Rollback RemoveRoute({ip}) failed: {rbEx.Message}");
                }
            }
            throw;
        }

        // Assigned only after every add succeeds. On failure the rollback runs and the field keeps
        // its previous value.
        _poolRouteIps = added;
    }

    /// <summary>
    /// Used by <see cref="Disconnect"/> and network-change handover to undo
    /// every physical-gateway /32 created by <see cref="AddPhysicalRoutesForServer"/>
    /// against the given (gateway, index) pair. The cached IP list
    /// (<see cref="_poolRouteIps"/>) intentionally decouples the cleanup from
    /// the live <see cref="XRayConfig.PoolServerIps"/>, so a config mutation
    /// between Connect() and Disconnect() never leaves a stale route table behind.
    /// </summary>
    private void RemovePhysicalRoutesForServer(string gateway, uint index)
    {
        // Returns when the list is null or empty, so a second call after cleanup finds nothing to
        // do.
        if (_poolRouteIps is not { Count: > 0 })
            return;

        Log($"Removing {_poolRouteIps.Count} physical-gateway route(s) for VLESS pool: " +
            string.Join(", ", _poolRouteIps));

        // The field is cleared before the loop. One IP failing to delete is logged and does not
        // stop the others.
        var toRemove = _poolRouteIps;
        _poolRouteIps = null;

        foreach (var ip in toRemove)
        {
            try
            {
                RemoveRoute(ip, 32, gateway, index);
            }
            catch (Exception ex)
            {
                Log($"RemoveRoute({ip}) failed during cleanup: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Builds a native IPv4 route row on the given interface and creates it. If the route already
    /// exists, it removes every route with that destination and mask, then retries once. Any other
    /// failure, or a failed retry, throws.
    /// </summary>
    private void AddRoute(string dest, byte prefix, string nextHop, uint index, uint metric)
    {
        Log($"Adding route: {dest}/{prefix} via {nextHop} on index {index} with metric {metric}");

        NativeRouting.InitializeIpForwardEntry(out var row);

        row.InterfaceIndex = index;
        row.DestinationPrefix.Prefix.si_family = 2; // AF_INET
        row.DestinationPrefix.Prefix.Ipv4Addr = NativeRouting.IPToUint(dest);
        row.DestinationPrefix.PrefixLength = prefix;
        row.NextHop.si_family = 2;
        row.NextHop.Ipv4Addr = NativeRouting.IPToUint(nextHop);
        row.Metric = metric;
        row.Protocol = 3;

        // Zero means the route was created.
        var result = NativeRouting.CreateIpForwardEntry2(ref row);

        if (result == 0)
            return;

        if (result == RouteAlreadyExists)
        {
            Log($"Route {dest}/{prefix} already exists. Removing stale entries before retrying.");
            // Removes matching routes whatever their gateway or interface, so a leftover on
            // another adapter is cleared as well.
            RemoveRouteByDestination(dest, prefix);

            result = NativeRouting.CreateIpForwardEntry2(ref row);

            if (result == 0)
                return;
        }

        throw new Exception($"Failed to create route {dest}: {result}");
    }

    /// <summary>
    /// Deletes the exact route (destination, prefix, next hop, interface) natively, then sweeps any
    /// remaining route with the same destination and mask through route.exe. An unexpected native
    /// result is only logged, never thrown.
    /// </summary>
    private void RemoveRoute(string dest, byte prefix, string nextHop, uint index)
    {
        Log($"Removing route: {dest}/{prefix} via {nextHop} on index {index}");

        NativeRouting.InitializeIpForwardEntry(out var row);

        row.InterfaceIndex = index;
        row.DestinationPrefix.Prefix.si_family = 2; // AF_INET
        row.DestinationPrefix.Prefix.Ipv4Addr = NativeRouting.IPToUint(dest);
        row.DestinationPrefix.PrefixLength = prefix;
        row.NextHop.si_family = 2;
        row.NextHop.Ipv4Addr = NativeRouting.IPToUint(nextHop);

        var result = NativeRouting.DeleteIpForwardEntry2(ref row);

        switch (result)
        {
            case 0:
            case RouteFileNotFound:
            case RouteNotFound:
                break;
            default:
                Log($"Warning: Failed to remove route {dest}: {result}");
                break;
        }

        // Runs even after a successful native delete, to catch duplicates on other interfaces or
        // gateways.
        RemoveRouteByDestination(dest, prefix);
    }

    /// <summary>
    /// Errors are only logged, so a failed renew does not stop a disconnect or cleanup.
    /// </summary>
    private void RenewIpConfig()
    {
        try
        {
            using var process = new Process();
            process.EnableRaisingEvents = true;
            process.StartInfo = new ProcessStartInfo
            {
                FileName = "ipconfig",
                Arguments = "/renew",
                CreateNoWindow = true,
                UseShellExecute = false,
                Verb = "runas"
            };

            process.Start();
            process.WaitForExit();

            Log($"Executed 'ipconfig /renew' with code: {process.ExitCode}");
        }
        catch (Exception e)
        {
            Log($"Failed to renew IP configuration: {e.Message}\n{e.StackTrace}");
        }
    }

    private void StartNetworkMonitoring()
    {
        // Removed before adding, so a second Connect does not subscribe the handler twice.
        NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
        NetworkChange.NetworkAddressChanged += OnNetworkChanged;
        Log("Network monitoring started");
    }

    /// <summary>
    /// Runs once per debounced burst while holding _routeLock. When the physical gateway or index
    /// has changed, it moves the /32 pins to the new gateway, reinstalls the /1 routes and checks
    /// traffic in the background.
    /// </summary>
    private void HandleNetworkChange()
    {
        // Checked again because a disconnect can happen during the debounce delay.
        if (_config is null || State != VpnState.Connected)
            return;

        lock (_routeLock)
        {
            try
            {
                // The current physical interface is preferred when it still has an IPv4 gateway.
                // Otherwise the first other up, non-loopback, non-virtual interface with an IPv4
                // gateway is used. The WinTun adapter is excluded because it has the virtual type.
                var networkInterface = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(ni => ni.OperationalStatus == OperationalStatus.Up &&
                                 ni.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                                 ni.NetworkInterfaceType != PropVirtualInterfaceType)
                    .OrderBy(ni => ni.GetIPProperties().GetIPv4Properties()?.Index == _realIndex ? 0 : 1)
                    .FirstOrDefault(ni => ni.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork));

                Log("Detected network changes");

                // With no usable interface the routes stay as they are until the next change
                // event.
                if (networkInterface == null)
                    return;

                var newGateway = networkInterface.GetIPProperties().GatewayAddresses
                    .FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString();
                var newIndex = (uint)networkInterface.GetIPProperties().GetIPv4Properties().Index;

                if (newGateway != _realGateway || newIndex != _realIndex)
                {
                    Log($"Gateway change: {_realGateway} (Idx: {_realIndex}) -> {newGateway} (Idx: {newIndex})");

                    // Remove old physical routes using the OLD gateway+index so
                    // we don't leak routes pointing at a stale next-hop after the
                    // network swap. RemovePhysicalRoutesForServer reads the IP
                    // list from _poolRouteIps (snapshot at Connect time), not
                    // from the live config — so any config mutation since
                    // Connect is ignored, which prevents route leaks.
                    try { RemovePhysicalRoutesForServer(_realGateway!, _realIndex); }
                    catch { /* best-effort */ }

                    // Replaced before re-adding, because AddPhysicalRoutesForServer reads these
                    // fields for the next hop.
                    _realGateway = newGateway;
                    _realIndex   = newIndex;

                    if (_realGateway != null)
                        AddPhysicalRoutesForServer(_config);

                    // The tunnel index has not changed. This clears and re-adds the /1 routes so
                    // they stay on the WinTun adapter.
                    PrepareTunnelRoutes();

                    Log("VPN Handover complete");

                    // Runs outside the lock without a cancellation token. A failed check
                    // disconnects.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            if (!await ValidateTunnelTrafficAsync(CancellationToken.None))
                            {
                                Log("Connectivity lost after network change, disconnecting");
                                Disconnect();
                            }
                        }
                        catch (Exception ex)
                        {
                            Log("Post-handover validation error: " + ex.Message);
                        }
                    });
                }
                else
                {
                    Log("No actions needed after network changes");
                }
            }
            catch (Exception e)
            {
                Log($"Failed to handle network change: {e.Message}\n{e.StackTrace}");
            }
        }
    }

    private void PrepareTunnelRoutes()
    {
        if (_config is null)
            return;

        RemoveRouteByDestination("0.0.0.0", 1);
        RemoveRouteByDestination("128.0.0.0", 1);

        AddRoute("0.0.0.0", 1, _config.TunGateway, _tunIndex, 5);
        AddRoute("128.0.0.0", 1, _config.TunGateway, _tunIndex, 5);
    }

    /// <summary>
    /// Waits 2000ms for the tunnel to settle, then turns a failed validation into an exception that
    /// triggers a retry.
    /// </summary>
    private async Task RunStartupTrafficValidationAsync(CancellationToken token)
    {
        await Task.Delay(TrafficValidationWarmupDelayMs, token);

        var validated = await ValidateTunnelTrafficAsync(token);
        if (!validated)
            throw new InvalidOperationException(
                "VLESS tunnel validation did not observe tunneled traffic within the startup window.");
    }

    /// <summary>
    /// An attempt passes only when a raw TCP connect succeeds and DNS then resolves. A dead child
    /// process throws instead of returning false.
    /// </summary>
    private async Task<bool> ValidateTunnelTrafficAsync(CancellationToken token)
    {
        for (var attempt = 1; attempt <= TrafficValidationAttempts; attempt++)
        {
            token.ThrowIfCancellationRequested();
            ThrowIfBackgroundProcessesExited();

            var rawTrafficValidated = false;
            foreach (var endpoint in TrafficValidationEndpoints)
            {
                // Never use the VLESS server itself as a validation target.
                if (string.Equals(endpoint.Host, _config?.ServerIp, StringComparison.OrdinalIgnoreCase))
                    continue;

                Log($"Validating tunneled traffic via {endpoint.Host}:{endpoint.Port} (attempt {attempt}/{TrafficValidationAttempts})");
                if (await CanReachEndpointAsync(endpoint.Host, endpoint.Port, token))
                {
                    Log($"Validated tunneled traffic via {endpoint.Host}:{endpoint.Port}");
                    rawTrafficValidated = true;
                    break;
                }
            }

            if (rawTrafficValidated)
            {
                if (await ValidateDnsResolutionAsync(token))
                    return true;

                Log($"Raw tunneled traffic is ready, but DNS is not reachable yet (attempt {attempt}/{TrafficValidationAttempts}).");
            }
            else
            {
                Log($"Tunneled traffic is not reachable yet after attempt {attempt}/{TrafficValidationAttempts}.");
            }

            await Task.Delay(TrafficValidationDelayMs, token);
        }

        return false;
    }

    /// <summary>
    /// A plain TCP connect that follows the system routing table, so after PrepareTunnelRoutes it
    /// goes through WinTun. A cancelled token ends the delay early, is logged as a timeout and
    /// returns false.
    /// </summary>
    private async Task<bool> CanReachEndpointAsync(string address, int port, CancellationToken token)
    {
        using var client = new TcpClient(AddressFamily.InterNetwork);

        try
        {
            var connectTask = client.ConnectAsync(IPAddress.Parse(address), port);
            var completedTask = await Task.WhenAny(connectTask, Task.Delay(TrafficValidationTimeoutMs, token));
            if (completedTask != connectTask)
            {
                Log($"Validation probe timed out for {address}:{port}.");
                return false;
            }

            // Awaited so a refused or unreachable connect surfaces as a SocketException.
            await connectTask;
            return client.Connected;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (SocketException ex)
        {
            Log($"Validation probe failed for {address}:{port}. SocketError: {ex.SocketErrorCode}. {ex.Message}");
            return false;
        }
        catch (Exception ex)
        {
            Log($"Validation probe failed for {address}:{port}. {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Used only by the health loop. URLs are tried in order and the first success returns true.
    /// </summary>
    private async Task<bool> ValidateHttpConnectivityAsync(CancellationToken token)
    {
        foreach (var url in HttpValidationUrls)
        {
            token.ThrowIfCancellationRequested();
            ThrowIfBackgroundProcessesExited();

            Log("Validating tunneled HTTP via " + url);

            if (await CanFetchUrlAsync(url, token))
            {
                Log("Validated tunneled HTTP via " + url);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Uses a new HttpClient per call and reads only the headers. Any 2xx status passes, and the
    /// linked source limits the call to 15 seconds.
    /// </summary>
    private async Task<bool> CanFetchUrlAsync(string url, CancellationToken token)
    {
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeoutCts.CancelAfter(HttpValidationTimeoutMs);

            using var client  = new HttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            using var response = await client.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token);

            if (!response.IsSuccessStatusCode)
            {
                Log($"HTTP validation returned {(int)response.StatusCode} ({response.StatusCode}) for {url}.");
                return false;
            }

            return true;
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            Log($"HTTP validation timed out for {url}.");
            return false;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (HttpRequestException ex)
        {
            Log($"HTTP validation failed for {url}. {ex.Message}");
            return false;
        }
        catch (Exception ex)
        {
            Log($"HTTP validation failed for {url}. {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Hosts are tried in order, and the first one that resolves returns true.
    /// </summary>
    private async Task<bool> ValidateDnsResolutionAsync(CancellationToken token)
    {
        foreach (var host in DnsValidationHosts)
        {
            token.ThrowIfCancellationRequested();
            ThrowIfBackgroundProcessesExited();

            Log($"Validating tunneled DNS via {host}");

            if (await CanResolveHostAsync(host, token))
            {
                Log($"Validated tunneled DNS via {host}");
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// GetHostAddressesAsync takes no token here, so the 4-second limit comes from WhenAny. At
    /// least one IPv4 result is required, because the tunnel routes cover IPv4 only.
    /// </summary>
    private async Task<bool> CanResolveHostAsync(string host, CancellationToken token)
    {
        try
        {
            var resolveTask = Dns.GetHostAddressesAsync(host);
            var completedTask = await Task.WhenAny(resolveTask, Task.Delay(TrafficValidationTimeoutMs, token));
            if (completedTask != resolveTask)
            {
                Log($"DNS validation timed out for {host}.");
                return false;
            }

            var addresses = await resolveTask;
            var ipv4Addresses = addresses.Where(address => address.AddressFamily == AddressFamily.InterNetwork).ToArray();
            if (ipv4Addresses.Length == 0)
            {
                Log($"DNS validation returned no IPv4 addresses for {host}.");
                return false;
            }

            Log($"DNS validation resolved {host} to {string.Join(", ", ipv4Addresses.Take(2))}");
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (SocketException ex)
        {
            Log($"DNS validation failed for {host}. SocketError: {ex.SocketErrorCode}. {ex.Message}");
            return false;
        }
        catch (Exception ex)
        {
            Log($"DNS validation failed for {host}. {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Resolves the WinTun adapter among the adapters that are up:
    ///   1. Name equal to, or description containing, the preferred name (case-insensitive)
    ///   2. Fallback: "tun" substring match (Description OR Name)
    /// Throws <see cref="InvalidOperationException"/> if more than one adapter matches a step;
    /// returns null if none matches.
    /// </summary>
    private NetworkInterface? FindWinTunInterface(string? preferredName, out List<NetworkInterface> matchingAdapters)
    {
        // Candidates are only adapters of the virtual type that are up.
        var candidateAdapters = FindCandidateTunAdapters(includeOnlyUp: true);

        if (!string.IsNullOrWhiteSpace(preferredName))
        {
            matchingAdapters = candidateAdapters
                .Where(ni => string.Equals(ni.Name, preferredName, StringComparison.OrdinalIgnoreCase) ||
                             ni.Description.IndexOf(preferredName, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(ni => ni.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Several matches throw rather than guess. With zero matches, the search falls back to
            // the "tun" match below. For example, a missing preferred name with a single adapter
            // whose name contains "tun" returns that adapter.
            if (matchingAdapters.Count > 1)
                throw new InvalidOperationException(
                    $"Multiple WinTun interfaces matched '{preferredName}': " +
                    string.Join(", ", matchingAdapters.Select(FormatTunAdapterDetails)));

            if (matchingAdapters.Count == 1)
                return matchingAdapters[0];
        }

        matchingAdapters = candidateAdapters
            .Where(ni =>
                ni.Description.IndexOf("tun", StringComparison.OrdinalIgnoreCase) >= 0 ||
                ni.Name.IndexOf("tun", StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderBy(ni => ni.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (matchingAdapters.Count > 1)
            throw new InvalidOperationException(
                $"Multiple fallback WinTun interfaces are present: " +
                string.Join(", ", matchingAdapters.Select(FormatTunAdapterDetails)));

        return matchingAdapters.Count == 1 ? matchingAdapters[0] : null;
    }

    /// <summary>
    /// With includeOnlyUp false, adapters that are down are also listed, which the logging after
    /// leaf starts uses.
    /// </summary>
    private static List<NetworkInterface> FindCandidateTunAdapters(bool includeOnlyUp)
        => NetworkInterface.GetAllNetworkInterfaces()
            .Where(ni => ni.NetworkInterfaceType == PropVirtualInterfaceType &&
                         (!includeOnlyUp || ni.OperationalStatus == OperationalStatus.Up))
            .ToList();

    private void LogMatchingTunAdapters(string stage, string? preferredName, bool includeOnlyUp, IEnumerable<NetworkInterface>? adapters = null)
    {
        // Takes a fresh snapshot only when the caller passes no adapters.
        adapters ??= FindCandidateTunAdapters(includeOnlyUp);
        var adapterList = adapters.ToList();

        var summary = adapterList.Count == 0
            ? "<none>"
            : string.Join(", ", adapterList.Select(FormatTunAdapterDetails));

        Log($"{stage}: found {adapterList.Count} WinTun candidate(s) for preferredName='{preferredName ?? "<none>"}': {summary}");
    }

    private static string FormatTunAdapterDetails(NetworkInterface adapter)
        => $"Name=\"{adapter.Name}\" | Description=\"{adapter.Description}\" | Id={adapter.Id} | Status={adapter.OperationalStatus}";

    /// <summary>
    /// Queries Windows network location awareness for the given WinTun adapter.
    /// Returns the network profile name (e.g. "Unidentified network") or null.
    /// </summary>
    private string? TryGetNetworkProfileName(string interfaceAlias)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName               = "powershell.exe",
                CreateNoWindow         = true,
                UseShellExecute        = false,
                RedirectStandardOutput = true,
                RedirectStandardError  = true
            };
            psi.ArgumentList.Add("-NoProfile");
            psi.ArgumentList.Add("-Command");
            // Single quotes are doubled so the alias stays literal inside the PowerShell
            // single-quoted string.
            psi.ArgumentList.Add($"Get-NetConnectionProfile -InterfaceAlias '{interfaceAlias.Replace("'", "''")}' -ErrorAction SilentlyContinue | Select-Object -ExpandProperty Name");

            using var proc = new Process { StartInfo = psi };
            proc.Start();
            // The output is read to the end before waiting, so the child cannot block on a full
            // output pipe.
            var output = proc.StandardOutput.ReadToEnd().Trim();
            proc.WaitForExit(3_000);
            return string.IsNullOrWhiteSpace(output) ? null : output;
        }
        catch (Exception ex)
        {
            Log($"Failed to query network profile name for '{interfaceAlias}': {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Detaches the handlers first, so a kill does not run Process_Exited and re-enter Disconnect.
    /// A process that has already exited is only disposed, and a null process does nothing.
    /// </summary>
    private void KillProcess(Process? process)
    {
        if (process is not null)
        {
            process.Exited -= Process_Exited;
            process.OutputDataReceived -= Process_OutputReceived;
            process.ErrorDataReceived -= Process_OutputReceived;
        }

        if (process is { HasExited: false })
        {
            try
            {
                Log($"Killing process: {process.Id} {process.ProcessName}");
                process.Kill();
                // Waits at most 3 seconds for the exit after Kill.
                process.WaitForExit(3000);
            }
            catch (Exception e)
            {
                Log($"Failed to kill process: {e.Message}\n{e.StackTrace}");
            }
        }

        try
        {
            process?.Dispose();
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Validates both paths, starts the binary with "-c" and the quoted config path, and sends
    /// stdout and stderr to the logger. It throws if the process exits within 300ms.
    /// </summary>
    private Process StartBackgroundProcess(string fileName, string configPath)
    {
        if (!System.IO.File.Exists(fileName))
            throw new FileNotFoundException("Binary not found: " + fileName);

        if (!System.IO.File.Exists(configPath))
            throw new FileNotFoundException("Config not found: " + configPath);

        var workingDirectory = System.IO.Path.GetDirectoryName(fileName);

        if (string.IsNullOrWhiteSpace(workingDirectory))
            throw new InvalidOperationException("Failed to resolve working directory for binary: " + fileName);

        var process = new Process();
        process.EnableRaisingEvents = true;
        process.StartInfo = new ProcessStartInfo
        {
            FileName = fileName,
            WorkingDirectory = workingDirectory,
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true
        };

        // Quote path to handle spaces or non-ASCII characters in install directory names
        process.StartInfo.Arguments = $"-c \"{configPath}\"";

        process.OutputDataReceived += Process_OutputReceived;
        process.ErrorDataReceived += Process_OutputReceived;
        // The caller assigns the returned process to its field only after this returns. An exit
        // during the check below is therefore ignored by Process_Exited, and output from that
        // window is logged under "process".
        process.Exited += Process_Exited;
        process.Start();
        Log($"Started {System.IO.Path.GetFileName(fileName)} with config: {configPath}");

        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // Fail fast if the process dies during startup (e.g. bad config or port conflict)
        if (process.WaitForExit(XRaySocksReadyPollMs))
        {
            var exitCode = SafeGetExitCode(process);
            throw new InvalidOperationException(
                $"{System.IO.Path.GetFileName(fileName)} exited immediately with code {exitCode}. Config: {configPath}");
        }

        return process;
    }

    /// <summary>
    /// Each event cancels the pending one and starts a new 2000ms wait, so only the last event in a
    /// burst runs. Events at 0, 0.5 and 1.2 seconds lead to one handover at about 3.2 seconds.
    /// </summary>
    private void OnNetworkChanged(object? sender, System.EventArgs eventArgs)
    {
        if (State != VpnState.Connected || _config is null)
            return;

        // Cancel any pending debounce and register a fresh one
        CancellationToken token;
        lock (_routeLock)
        {
            _networkChangeCts?.Cancel();
            _networkChangeCts?.Dispose();
            _networkChangeCts = new CancellationTokenSource();

            // The token is taken inside the lock, before a concurrent event or Disconnect can
            // replace or dispose this source.
            token = _networkChangeCts.Token;
        }

        // Passing the token means a task cancelled before it starts never runs.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TrafficValidationWarmupDelayMs, token);

                if (!token.IsCancellationRequested)
                    HandleNetworkChange();
            }
            catch (OperationCanceledException)
            {
                // A newer event fired, debounce reset — expected
            }
            catch (Exception ex)
            {
                Log("Debounce task error: " + ex.Message);
            }
        }, token);
    }

    /// <summary>
    /// Lines go to xray.log or leaf.log through the logger. With no logger, output is dropped.
    /// </summary>
    private void Process_OutputReceived(object sender, DataReceivedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(e.Data))
        {
            var process = sender as Process;
            _logger?.Log(e.Data, GetProcessLogName(process) + ".log");
        }
    }

    /// <summary>
    /// Processes from earlier attempts fail the reference check and are ignored. An error is
    /// reported only when no disconnect is under way, but Disconnect always runs, and it returns at
    /// once if the client is already disconnected.
    /// </summary>
    private void Process_Exited(object? sender, System.EventArgs eventArgs)
    {
        try
        {
            var process = sender as Process;

            if (!ReferenceEquals(process, _xrayProcess) && !ReferenceEquals(process, _leafProcess))
                return;

            var exitDetails = GetProcessExitDetails(process);
            Log($"Detected process exit: {exitDetails}");

            // Only report an error if we weren't explicitly asked to disconnect (which is already handled safely)
            if (!_disconnectRequested && State != VpnState.Disconnecting && State != VpnState.Disconnected)
                ReportError(0, $"FAILED TO CONNECT: {exitDetails} exited unexpectedly.");

            Disconnect();
        }
        catch (Exception e)
        {
            Log($"Exception caught on process exit: {e.Message}");
        }
    }

    private string GetProcessLogName(Process? process)
        => ReferenceEquals(process, _xrayProcess)
            ? "xray"
            : ReferenceEquals(process, _leafProcess)
                ? "leaf"
                : "process";

    /// <summary>
    /// Reading Id can throw, for example after disposal, so that case falls back to a format
    /// without the PID.
    /// </summary>
    private string GetProcessExitDetails(Process? process)
    {
        if (process is null)
            return "unknown";

        var processKind = GetProcessLogName(process);
        var exitCode    = SafeGetExitCode(process);

        try
        {
            return $"{processKind} (PID: {process.Id}, ExitCode: {exitCode})";
        }
        catch
        {
            return $"{processKind} (ExitCode: {exitCode})";
        }
    }

    /// <summary>
    /// Returns null while the process is running, for a null process, or when the exit code cannot
    /// be read.
    /// </summary>
    private static int? SafeGetExitCode(Process? process)
    {
        if (process is null)
            return null;

        try
        {
            return process.HasExited ? process.ExitCode : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A null process field counts as exited. This throws during startup validation or the health
    /// check.
    /// </summary>
    private void ThrowIfBackgroundProcessesExited()
    {
        if (_xrayProcess is not { HasExited: false })
            throw new InvalidOperationException($"xray exited unexpectedly with code {SafeGetExitCode(_xrayProcess)?.ToString() ?? "unknown"}.");

        if (_leafProcess is not { HasExited: false })
            throw new InvalidOperationException($"leaf exited unexpectedly with code {SafeGetExitCode(_leafProcess)?.ToString() ?? "unknown"}.");
    }

    /// <summary>
    /// All three callers pass error code 0.
    /// </summary>
    private void ReportError(ManagementSocketError error, string message, Exception? exception = null)
    {
        Log(message);
        ErrorOccured?.Invoke(
            this,
            new EventArgs.SocketErrorEventArgs(error, exception)
            {
                Message = message
            });
    }

    /// <summary>
    /// Repeats "route delete" while the output reports success, removing one matching route per
    /// pass, for example one per interface. Output that is empty or lacks those words ends the
    /// loop.
    /// </summary>
    private void RemoveRouteByDestination(string destination, byte prefixLength)
    {
        var mask = PrefixToMask(prefixLength);

        if (string.IsNullOrWhiteSpace(mask))
            return;

        string result;
        do
        {
            result = ExecuteRouteCommand($"delete {destination} mask {mask}");
        } while (!string.IsNullOrWhiteSpace(result) &&
                 (result.IndexOf("OK!", StringComparison.OrdinalIgnoreCase) >= 0 ||
                  result.IndexOf("deleted", StringComparison.OrdinalIgnoreCase) >= 0));
    }

    private static string PrefixToMask(byte prefixLength)
    {
        if (prefixLength > 32)
            return string.Empty;

        uint mask = prefixLength == 0 ? 0u : uint.MaxValue << (32 - prefixLength);
        var bytes = new[]
        {
            (mask >> 24) & 0xFF,
            (mask >> 16) & 0xFF,
            (mask >> 8) & 0xFF,
            mask & 0xFF
        };

        return string.Join(".", bytes);
    }

    /// <summary>
    /// Returns stdout, or stderr when stdout is blank. Any exception gives an empty string, which
    /// ends the delete loop in the caller.
    /// </summary>
    private static string ExecuteRouteCommand(string arguments)
    {
        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "route",
                    Arguments = arguments,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                }
            };

            process.Start();
            var stdout = process.StandardOutput.ReadToEnd();
            var stderr = process.StandardError.ReadToEnd();
            process.WaitForExit();

            return string.IsNullOrWhiteSpace(stdout) ? stderr : stdout;
        }
        catch
        {
            return string.Empty;
        }
    }

    private CancellationTokenSource? _healthCheckCts;
    private int _test;

    /// <summary>
    /// With 30-second intervals and three failures allowed, the earliest health-check disconnect
    /// comes about 90 seconds plus probe time after the first failure.
    /// </summary>
    private const int HealthCheckIntervalMs = 30000;
    private const int HealthCheckMaxFailures = 3;

    /// <summary>
    /// Cancels any earlier loop, then polls HTTP reachability while the state stays Connected. The
    /// loop ends on cancellation, on any state change, or after HealthCheckMaxFailures failures in
    /// a row.
    /// </summary>
    private void StartHealthChecks()
    {
        _healthCheckCts?.Cancel();
        _healthCheckCts?.Dispose();
        _healthCheckCts = new CancellationTokenSource();

        var token = _healthCheckCts.Token;

        _ = Task.Run(async () =>
        {
            int consecutiveFailures = 0;

            while (!token.IsCancellationRequested && State == VpnState.Connected)
            {
                try
                {
                    await Task.Delay(HealthCheckIntervalMs, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                // Checked again after the sleep, since a disconnect may have happened meanwhile.
                if (State != VpnState.Connected)
                    break;

                var httpOk = await ValidateHttpConnectivityAsync(token);

                if (httpOk)
	            {
                    // Resetting on success means only consecutive failures count toward the limit.
                    consecutiveFailures = 0;
                }
                else
                {
                    consecutiveFailures++;
                    Log($"Health check failed ({consecutiveFailures}/{HealthCheckMaxFailures})");

                    if (consecutiveFailures >= HealthCheckMaxFailures)
                    {
                        Log("Health check threshold exceeded, disconnecting");
                        // Disconnect cancels this loop's own source. The return leaves the loop
                        // right away.
                        Disconnect();
                        return;
                    }
                }
            }
        }, token);
    }

    /// <summary>
    /// Passes a null file name to the logger.
    /// </summary>
    private void Log(string msg)
    {
        if (_logger is not null)
            _logger.Log(msg, null);
        else
            Console.WriteLine($"[VLESS] {msg}");
    }
}
