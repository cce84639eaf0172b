using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using VpnManager.Abstracts;
using VpnManager.Abstracts.Entities;
using VpnManager.Abstracts.Interfaces;
using VpnManager.XRay.Core.EventArgs;
using VpnManager.XRay.Core.Utilities;
using VpnManager.XRay.Infrastructure;
using VpnManager.Utilities;
using VpnManager.Utilities.Enums;

namespace VpnManager.XRay.Core
{
    public class VlessClientHe : VpnClient<XRayConfig>
    {
        private const uint RouteAlreadyExists = 5010;
        private const uint RouteFileNotFound = 2;
        private const uint RouteNotFound = 1168;
        private const int WinTunDiscoveryTimeoutMs = 12000;
        private const int WinTunDiscoveryPollMs = 150;
        /// <summary>
        /// This also sets the early-exit window in StartBackgroundProcess.
        /// </summary>
        private const int StartupRetryDelayMs = 1000;
        /// <summary>
        /// There is one retry after the first attempt.
        /// </summary>
        private const int StartupAttemptCount = 2;
        private const int XRaySocksReadyTimeoutMs = 15000;
        private const int XRaySocksReadyPollMs = 300;
        private const int XRayOutboundReadyTimeoutMs = 20000;
        /// <summary>
        /// Adapters of this type are treated as WinTUN everywhere: in discovery, in the
        /// persistent-adapter check, and when network-change handling excludes the tunnel.
        /// </summary>
        private const NetworkInterfaceType WinTunInterfaceType = (NetworkInterfaceType)53;
        /// <summary>
        /// Entries must be IPv4 literals, because the SOCKS5 request below is built with the IPv4
        /// address type and exactly four address bytes.
        /// </summary>
        private static readonly (string Ip, int Port)[] TrafficValidationEndpoints = new (string Ip, int Port)[]
        {
            ("1.1.1.1", 443),
        };

        private readonly object _ctsLock = new();
        private readonly object _routeLock = new();
        private readonly object _teardownLock = new();
        private readonly string? _xrayExePath;
        private readonly string? _leafExePath;

        private VpnState _state;
        private XRayConfig? _config;
        private Process? _xrayProcess;
        private Process? _leafProcess;
        private string? _realGateway;
        /// <summary>
        /// A value of 0 means no physical interface index is known yet.
        /// </summary>
        private uint _realIndex;
        /// <summary>
        /// A value of 0 means no tunnel adapter is known. Cleanup and byte sampling skip tunnel
        /// work while it is 0.
        /// </summary>
        private uint _tunIndex;
        /// <summary>
        /// null or empty means there are no physical /32 routes to remove.
        /// </summary>
        private List<string>? _poolRouteIps;
        private CancellationTokenSource? _networkChangeCts;
        private CancellationTokenSource? _connectCts;
        /// <summary>
        /// This is set first thing in teardown and read from the process exit callback, so exits
        /// during disconnect are not reported as errors.
        /// </summary>
        private volatile bool _disconnectRequested;
        private Task _activeConnectTask = Task.CompletedTask; // awaited by a new Connect call so that we
                                                               // never run two PerformTeardown / route lifecycles
                                                               // concurrently.
        private const int PriorConnectTaskWaitMs = 15000; // generous wait for the prior connect task to wind down (route-cleanup + leaf-kill timeouts).
        /// <summary>
        /// Debounced network-change tasks read it as well, to drop work that belongs to an earlier
        /// Connect.
        /// </summary>
        private long _connectGeneration; // bumped by every Connect() call.
        private int _bytesStatsInterval;
        private long _sessionBytesReceivedBaseline;
        private long _sessionBytesSentBaseline;
        private CancellationTokenSource? _bytesStatsCts;
        private Task? _bytesStatsTask;

        public override int BytesStatsInterval
        {
            set
            {
                _bytesStatsInterval = value;
                // Monitoring starts at once only while connected. Otherwise the State setter
                // starts it on ConnectionSucceed. A value of zero or less leaves a running monitor
                // as it is.
                if (value > 0 && State == VpnState.ConnectionSucceed)
                {
                    StartBytesMonitoring();
                }
            }
        }

        /// <summary>
        /// Optional per-session WinTUN adapter name to use for this connection. When non-empty the
        /// client polls only for the adapter with exactly this name (no fallback to other tun* adapters)
        /// — which is what a per-connection adapter created ahead of time needs when several WinTUN
        /// adapters are installed. When unset the client falls back to the legacy fuzzy match
        /// (<c>PreferredName</c> / "tun" substring) which keeps old behaviour intact.
        /// </summary>
        public string? PersistentAdapterName { get; set; }

        public override VpnState State
        {
            get => _state;
            set
            {
                // Setting the same value raises no event and does not restart byte monitoring.
                if (_state == value)
                {
                    return;
                }

                _state = value;
                // Subscribers are notified on whichever thread sets State, before monitoring
                // starts or stops.
                StateReceived?.Invoke(this, State);

                if (_state == VpnState.ConnectionSucceed && _bytesStatsInterval > 0)
                {
                    StartBytesMonitoring();
                }
                else if (_state == VpnState.Disconnected)
                {
                    StopBytesMonitoring();
                }
            }
        }

        public override event EventHandler<VpnState>? StateReceived;

        public event EventHandler<SocketErrorEventArgs>? ErrorOccured;

        public override event EventHandler<BytesResponseEventArgs>? BytesReceived;

        public delegate Task LogDelegate(string message, string? fileName = null, bool prefix = true);

        public VlessClientHe(string? xrayExePath, string? leafExePath, ILogger? logger = null)
        {
            _xrayExePath = xrayExePath;
            _leafExePath = leafExePath;
            _logger = logger;
        }

        public override void Connect(XRayConfig config, CancellationToken cancellationToken)
        {
            Task priorTask;
            long myGen;
            try
            {
                State = VpnState.Connecting;
                _disconnectRequested = false;

                // Bump generation BEFORE creating our CancellationTokenSource so the new Task body never
                // sees a half-updated state where _connectCts is from us but _connectGeneration is from
                // the previous Connect call.
                myGen = System.Threading.Interlocked.Increment(ref _connectGeneration);

                // Capture the per-session adapter name from the PersistentAdapterName property before launching
                // the task — the wintun-discovery phase downstream requires an exact match when the name is set,
                // and falls back to WintunNetworkInterfaceName / "tun" substring scan otherwise.
                string? persistentAdapterName = string.IsNullOrWhiteSpace(PersistentAdapterName)
                    ? null
                    : PersistentAdapterName;

                lock (_ctsLock)
                {
                    // The previous source is cancelled and disposed here, so a task still running
                    // for it stops. The new linked source takes its place for this call.
                    _connectCts?.Cancel();
                    _connectCts?.Dispose();
                    _connectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                }

                var token = _connectCts.Token;

                // The linked source is already cancelled when the caller's token was cancelled
                // before the call.
                if (token.IsCancellationRequested)
                {
                    Log("Connect: cancellationToken already requested at entry — aborting");
                    State = VpnState.Disconnected;
                    return;
                }

                if (string.IsNullOrWhiteSpace(config.ServerIp))
                {
                    throw new InvalidOperationException("XRay server IP is required.");
                }

                // Wait for any prior connect task to fully wind down before starting a fresh one.
                // Without this, two PerformTeardown / route lifecycles can run concurrently and the OLD
                // task's route cleanup steals routes the NEW task just installed (or vice-versa).
                priorTask = _activeConnectTask;

                _activeConnectTask = Task.Run(async () =>
                {
                    try
                    {
                        // Waits for at most PriorConnectTaskWaitMs for the earlier task. Past
                        // that, this task continues even though the old one may still be cleaning
                        // up.
                        if (priorTask != null && !priorTask.IsCompleted)
                        {
                            var winner = await Task.WhenAny(priorTask, Task.Delay(PriorConnectTaskWaitMs))
                                                 .ConfigureAwait(false);
                            if (winner != priorTask)
                            {
                                Log($"Warning: previous connect task did not finish within {PriorConnectTaskWaitMs}ms — proceeding anyway");
                            }
                        }

                        // Bail out if a newer Connect() beat us here (an older caller spun up a long
                        // prior wait while a second Connect superseded it) or if we were cancelled.
                        if (myGen != System.Threading.Interlocked.Read(ref _connectGeneration) || token.IsCancellationRequested)
                        {
                            // Both a newer Connect, detected by the generation check, and a
                            // cancellation end this attempt before it touches routes or processes.
                            Log("Connect superseded or cancelled during prior-task wait — aborting this attempt");
                            return;
                        }

                        // This is set again because the prior task's teardown may have switched
                        // State to Disconnected during the wait. The setter ignores equal values,
                        // so no duplicate event is raised otherwise.
                        State = VpnState.Connecting;

                        // Processes and routes left by an earlier session or a superseded attempt
                        // are removed before this attempt starts.
                        CleanupFailedStartupAttempt(_config ?? config);

                        var currentInterface = NetworkInterfaceUtils.GetCurrentNetworkInterface();
                        _config = config;
                        _realGateway = NetworkInterfaceUtils.GetInterfaceGateway(currentInterface);
                        _realIndex = NetworkInterfaceUtils.GetInterfaceIndex(currentInterface);

                        Log($"Current Network Interface: {currentInterface.Name} - {currentInterface.Description} | Gateway: {_realGateway} | Index: {_realIndex}");

                        await EstablishConnectionWithRetryAsync(config, persistentAdapterName, token);

                        StartNetworkMonitoring();
                    }
                    catch (OperationCanceledException)
                    {
                        // A newer Connect cancelled this attempt and removes its processes and
                        // routes itself, so a teardown here would only cancel the newer attempt.
                        if (myGen != System.Threading.Interlocked.Read(ref _connectGeneration))
                        {
                            Log("Connection superseded by a newer Connect — leaving cleanup to it");
                            return;
                        }

                        // Teardown on every other cancellation path. PerformTeardown kills any
                        // xray/leaf process that might still be alive and removes routes; it is safe to
                        // call when nothing was set up.
                        Log("Connection cancelled — unconditional teardown (kill xray/leaf + routes)");
                        PerformTeardown();
                    }
                    catch (Exception ex)
                    {
                        ReportError(ManagementSocketError.ConnectionFail, XRayConnectError.BuildPayload(ex), ex);
                        // Disconnect runs the full teardown here, because State is still
                        // Connecting or ConnectionSucceed at this point.
                        Disconnect();
                    }
                });
            }
            catch (Exception ex)
            {
                // This catch only sees exceptions thrown on the caller's thread, such as a missing
                // server IP. Failures inside the task are handled by that task's own catch blocks.
                KillProcess(_xrayProcess);
                KillProcess(_leafProcess);
                State = VpnState.Disconnected;
                Log("Connection failed with exception: " + ex.Message + "\n" + ex.StackTrace);
                ReportError(ManagementSocketError.ConnectionFail, XRayConnectError.BuildPayload(ex), ex);
            }
        }

        public override void Disconnect()
        {
            // The state is read without a lock. A teardown already in progress is serialized by
            // _teardownLock instead.
            if (_state == VpnState.Disconnected)
            {
                return;
            }

            PerformTeardown();
        }

        private void PerformTeardown()
        {
            // Serialize teardown itself: without this, several callers may run Disconnect concurrently
            // and double-run cleanup.
            lock (_teardownLock)
            {
                _disconnectRequested = true;
                NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
                // The debounce source is cancelled under _routeLock, the same lock
                // HandleNetworkChange holds while it changes routes.
                lock (_routeLock)
                {
                    _networkChangeCts?.Cancel();
                    _networkChangeCts?.Dispose();
                    _networkChangeCts = null;
                }

                lock (_ctsLock)
                {
                    if (_connectCts != null && !_connectCts.IsCancellationRequested)
                    {
                        Log("Cancelling ongoing connection...");
                        _connectCts.Cancel();
                    }
                }

                // Without a config or a known physical gateway, no routes were installed, so only
                // the processes are killed.
                if (_config == null || _realGateway == null)
                {
                    KillProcess(_xrayProcess);
                    KillProcess(_leafProcess);
                    State = VpnState.Disconnected;
                    return;
                }

                try
                {
                    State = VpnState.Disconnecting;

                    RemoveRoute("0.0.0.0", 1, _config.TunGateway!, _tunIndex);
                    RemoveRoute("128.0.0.0", 1, _config.TunGateway!, _tunIndex);
                    // Wide purge of ANY leftover default route on the tun interface, regardless of
                    // metric or next hop, in case the kernel still holds entries the removals above
                    // did not match. Skipped when no tun index is known.
                    if (_tunIndex != 0)
                    {
                        // The sweep runs only when a tun index is known, because an index of 0
                        // would not identify the tunnel adapter.
                        var swept = NativeRouting.DeleteRoutesByDestinationAndInterface("0.0.0.0", 0, _tunIndex);
                        if (swept > 0)
                        {
                            Log($"Removed {swept} leftover TUN default route(s) (0.0.0.0/0 on index {_tunIndex})");
                        }
                    }
                    // Physical /32 routes are removed last, after the tunnel routes are gone.
                    RemovePhysicalRoutesForServer(_realGateway!, _realIndex);
                }
                catch (Exception ex)
                {
                    Log("Disconnect failed with exception: " + ex.Message + "\n" + ex.StackTrace);
                }
                finally
                {
                    // Both processes are killed and the references cleared even if route removal
                    // threw.
                    KillProcess(_xrayProcess);
                    KillProcess(_leafProcess);
                    _xrayProcess = null;
                    _leafProcess = null;
                    // With _config cleared, a second teardown takes the short path above.
                    _config = null;
                    State = VpnState.Disconnected;
                }
            }
        }

        public override void RequestState()
        {
            StateReceived?.Invoke(this, State);
        }

        public override void Dispose()
        {
        }

        private async Task EstablishConnectionWithRetryAsync(XRayConfig config, string? persistentAdapterName, CancellationToken token)
        {
            Exception? lastError = null;
            // A per-session adapter name takes precedence over the name in the config. Only the
            // per-session name switches discovery into exact-match mode.
            var tunName = persistentAdapterName ?? config.WintunNetworkInterfaceName;
            var exactTunName = persistentAdapterName != null;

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

                    var swPhase = Stopwatch.StartNew();
                    var swTotal = Stopwatch.StartNew();

                    void LogPhase(string name)
                    {
                        Log($"[FLOW][VLESS] attempt {attempt}: {name} took {swPhase.ElapsedMilliseconds}ms (cumulative {swTotal.ElapsedMilliseconds}ms)");
                        swPhase.Restart();
                    }

                    string? persistentAdapterId = null;
                    if (persistentAdapterName != null)
                    {
                        // Verify the per-connection adapter exists BEFORE leaf starts: leaf creates an adapter
                        // with a RANDOM GUID when it cannot open the configured one, so the post-leaf wintun
                        // discovery would otherwise fail with a misleading error.
                        persistentAdapterId = PreparePersistentAdapter(config, persistentAdapterName);
                        LogPhase("0-persistent-adapter-check");
                    }

                    // If a previous connection's xray was killed without releasing its SOCKS port, the new xray bind
                    // fails with EADDRINUSE — wait briefly for the port to free before launching. Windows releases the
                    // listening socket only after the owning process exits, and our Kill receipt can race that.
                    await WaitForPortToBeReleasedAsync(config.LocalPort, 5000, token);
                    LogPhase("1-wait-port-release");

                    _xrayProcess = StartBackgroundProcess(_xrayExePath!, config.ConfigPath!);
                    await WaitForXRaySocksReadyAsync(config, token);
                    LogPhase("2-xray-start+socks-listening");

                    await WaitForXRayOutboundReadyAsync(config, token);
                    LogPhase("3-xray-outbound-tunnel-ready");

                    _leafProcess = StartBackgroundProcess(_leafExePath!, config.LeafConfigPath!);
                    LogMatchingTunAdapters("After leaf start", tunName, includeOnlyUp: false);
                    LogPhase("4-leaf-start");

                    var tunNi = await WaitForWinTunInterfaceAsync(tunName, exactTunName, token);
                    LogPhase("5-wintun-discovery");

                    // Safety: if the adapter found under the configured name is not the pre-created one
                    // (stale adapter, delayed removal, WinTUN naming race), fail fast here instead of
                    // routing traffic through the wrong adapter.
                    if (persistentAdapterId != null && !string.Equals(tunNi.Id, persistentAdapterId, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new PersistentAdapterException(
                            $"Persistent adapter '{persistentAdapterName}' changed identity after leaf start (expected Id={persistentAdapterId}, found {FormatTunAdapterDetails(tunNi)}); leaf did not open the pre-created adapter.");
                    }

                    _tunIndex = NetworkInterfaceUtils.GetInterfaceIndex(tunNi);
                    Log($"WinTun NI: {FormatTunAdapterDetails(tunNi)} | Index: {_tunIndex}");

                    token.ThrowIfCancellationRequested();
                    // The server /32 routes must exist before the /1 tunnel routes. A /32 beats a
                    // /1, so xray's own connection to the server keeps going through the physical
                    // gateway. In the reverse order, traffic to the server would be routed into
                    // the tunnel it carries.
                    AddPhysicalRoutesForServer(config);
                    LogPhase("6a-physical-routes (pool /32)");

                    PrepareTunnelRoutes();
                    LogPhase("6b-tunnel-routes (2x /1)");

                    token.ThrowIfCancellationRequested();

                    State = VpnState.ConnectionSucceed;
                    Log($"[FLOW][VLESS] attempt {attempt}: CONNECTED — total {swTotal.ElapsedMilliseconds}ms");
                    return;
                }
                catch (OperationCanceledException)
                {
                    // A cancellation skips CleanupFailedStartupAttempt. The catch in Connect runs
                    // PerformTeardown instead, or the newer Connect that cancelled this attempt
                    // cleans up before it starts; either removes routes and kills both processes.
                    throw;
                }
                catch (PersistentAdapterException pex)
                {
                    // A mismatch between the configured and the actually-created adapter is not a transient race,
                    // so retrying (another tun-discovery timeout) would just delay a clear configuration error.
                    Log($"VLESS startup attempt {attempt}/{StartupAttemptCount} failed: {pex.Message}");
                    // An adapter identity or name error is not retried, because a second attempt
                    // would hit the same configuration and only add another discovery timeout.
                    CleanupFailedStartupAttempt(config);
                    throw;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    Log($"VLESS startup attempt {attempt}/{StartupAttemptCount} failed: {ex.Message}");
                    // Routes and processes from a failed attempt are removed before the next
                    // attempt. That lets the next attempt bind the SOCKS port and install routes
                    // from scratch.
                    CleanupFailedStartupAttempt(config);

                    // Treated as a transient startup race (WinTUN adapter not up in time, or xray's outbound
                    // tunnel not ready before leaf started); the next attempt is expected to work.
                }
            }

            // lastError holds the failure of the final attempt. A TimeoutException from exact-name
            // discovery is not a PersistentAdapterException, so it is retried like any other
            // failure.
            throw lastError ?? new InvalidOperationException("VLESS startup failed for an unknown reason.");
        }

        private sealed class PersistentAdapterException : InvalidOperationException
        {
            public PersistentAdapterException(string message) : base(message)
            {
            }
        }

        private string PreparePersistentAdapter(XRayConfig config, string adapterName)
        {
            // The leaf tun spec is comma-separated (`tun = a, b, c`), so a name containing a comma,
            // '#', '=' or a line break would corrupt the generated config.
            if (adapterName.IndexOfAny(new[] { ',', '#', '=', '\r', '\n' }) >= 0)
            {
                throw new PersistentAdapterException(
                    $"Persistent adapter name '{adapterName}' cannot be used in a leaf tun line (it contains ',', '#', '=' or a line break).");
            }

            // The name match is case-insensitive. Operational status is not checked, because leaf
            // brings the adapter up after it opens it.
            var adapter = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(ni => string.Equals(ni.Name, adapterName, StringComparison.OrdinalIgnoreCase));

            if (adapter == null)
            {
                // Hard failure, NO fallback: leaf would create its own adapter with a RANDOM GUID and the app
                // would then target a different adapter. Better to fail up front than to spend the
                // tun-discovery timeout.
                throw new PersistentAdapterException(
                    $"Persistent adapter '{adapterName}' was not found. The application must create it before connecting; leaf would otherwise create its own random-GUID adapter.");
            }

            if (adapter.NetworkInterfaceType != WinTunInterfaceType)
            {
                throw new PersistentAdapterException(
                    $"Persistent adapter '{adapterName}' is not a WinTUN adapter ({FormatTunAdapterDetails(adapter)} | Type={adapter.NetworkInterfaceType}).");
            }

            if (!string.IsNullOrWhiteSpace(config.WintunNetworkInterfaceName)
                && !string.Equals(config.WintunNetworkInterfaceName, adapterName, StringComparison.OrdinalIgnoreCase))
            {
                Log($"Warning: XRayConfig.WintunNetworkInterfaceName='{config.WintunNetworkInterfaceName}' differs from PersistentAdapterName='{adapterName}'; using PersistentAdapterName.");
            }

            EnsureLeafTunName(config.LeafConfigPath, adapterName);
            Log($"Persistent adapter present before leaf start: {FormatTunAdapterDetails(adapter)}");
            // The Id is returned so the adapter found after leaf starts can be compared with this
            // one.
            return adapter.Id;
        }

        private void EnsureLeafTunName(string? leafConfigPath, string adapterName)
        {
            // A missing leaf config is skipped here. StartBackgroundProcess then fails with
            // FileNotFoundException when it tries to start leaf.
            if (string.IsNullOrWhiteSpace(leafConfigPath) || !File.Exists(leafConfigPath))
            {
                return;
            }

            var lines = File.ReadAllLines(leafConfigPath);
            var inGeneralSection = false;
            var tunLineFound = false;
            var rewritten = false;
            for (var i = 0; i < lines.Length; i++)
            {
                var trimmed = lines[i].Trim();
                if (trimmed.StartsWith("[", StringComparison.Ordinal))
                {
                    // Any section header ends the [General] section. Only a "tun" key inside
                    // [General] is considered.
                    inGeneralSection = string.Equals(trimmed, "[General]", StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                if (!inGeneralSection) continue;

                var eq = trimmed.IndexOf('=');
                // A line with no '=' or with '=' first is skipped. The key is compared
                // case-insensitively after trimming.
                if (eq <= 0 || !string.Equals(trimmed.Substring(0, eq).Trim(), "tun", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // `tun = <name>, ...`; keep any extra tokens and only swap the name.
                var tokens = trimmed.Substring(eq + 1).Split(',').Select(item => item.Trim()).ToList();
                // A tun value with fewer than two comma-separated tokens is left alone and does
                // not count as found.
                if (tokens.Count < 2) continue;

                tunLineFound = true;
                // The comparison is ordinal, while the adapter lookup is case-insensitive. A name
                // that differs only in case is still rewritten to match the adapter exactly.
                // Example: "tun = old, x, y" for adapter "vpn1" becomes "tun = vpn1, x, y".
                if (!string.Equals(tokens[0], adapterName, StringComparison.Ordinal))
                {
                    Log($"leaf tun name '{tokens[0]}' does not match persistent adapter '{adapterName}'; rewriting {leafConfigPath}.");
                    tokens[0] = adapterName;
                    lines[i] = "tun = " + string.Join(", ", tokens);
                    rewritten = true;
                }
            }

            if (!tunLineFound)
            {
                Log($"Warning: no '[General] tun = <name>, ...' line found in {leafConfigPath}; leaf will not open the persistent adapter.");
            }

            if (rewritten)
            {
                File.WriteAllLines(leafConfigPath, lines);
            }
        }

        private async Task<NetworkInterface> WaitForWinTunInterfaceAsync(string? preferredName, bool exactNameOnly, CancellationToken token)
        {
            Log($"Looking for WinTun. PreferredName='{preferredName ?? "<none>"}' ExactNameOnly={exactNameOnly}");

            // The 12000 ms deadline at a 150 ms poll interval allows about 80 polls after the
            // first snapshot.
            var timeoutAt = DateTime.UtcNow.AddMilliseconds(WinTunDiscoveryTimeoutMs);
            var adapter = FindWinTunInterface(preferredName, exactNameOnly, out var matchingAdapters);
            LogMatchingTunAdapters("Current WinTun discovery snapshot", preferredName, includeOnlyUp: true, matchingAdapters);
            var iteration = 0;
            // Example: 1000 / 150 = 6, so a snapshot is logged after every 6th failed poll, which
            // is about every 900 ms.
            var logEvery = Math.Max(1, 1000 / WinTunDiscoveryPollMs);
            while (adapter == null)
            {
                token.ThrowIfCancellationRequested();
                if (DateTime.UtcNow >= timeoutAt)
                {
                    if (exactNameOnly)
                    {
                        throw new TimeoutException(
                            $"Persistent adapter '{preferredName}' did not come up within {WinTunDiscoveryTimeoutMs}ms after leaf start (leaf did not open it).");
                    }
                    throw new TimeoutException($"WinTun interface was not created in time ({WinTunDiscoveryTimeoutMs}ms).");
                }

                await Task.Delay(WinTunDiscoveryPollMs, token);
                adapter = FindWinTunInterface(preferredName, exactNameOnly, out matchingAdapters);
                if (adapter == null && ++iteration % logEvery == 0)
                {
                    LogMatchingTunAdapters("WinTun retry snapshot", preferredName, includeOnlyUp: true, matchingAdapters);
                }
            }

            return adapter;
        }

        private async Task WaitForXRaySocksReadyAsync(XRayConfig config, CancellationToken token)
        {
            Log($"Waiting for XRay SOCKS proxy on {config.LocalIp}:{config.LocalPort}...");

            var timeoutAt = DateTime.UtcNow.AddMilliseconds(XRaySocksReadyTimeoutMs);
            while (DateTime.UtcNow < timeoutAt)
            {
                token.ThrowIfCancellationRequested();

                if (_xrayProcess == null || _xrayProcess.HasExited)
                {
                    throw new InvalidOperationException(
                        $"xray exited before SOCKS proxy became ready (exit code: {SafeGetExitCode(_xrayProcess)?.ToString() ?? "unknown"}).");
                }

                try
                {
                    using var client = new TcpClient(AddressFamily.InterNetwork);
                    var connectTask = client.ConnectAsync(IPAddress.Parse(config.LocalIp!), config.LocalPort);
                    // Each probe waits at most XRaySocksReadyPollMs for the connect and then
                    // sleeps the same amount. That gives about 600 ms per cycle and roughly 25
                    // cycles within the 15000 ms timeout.
                    var completed = await Task.WhenAny(connectTask, Task.Delay(XRaySocksReadyPollMs, token));

                    if (completed == connectTask && client.Connected)
                    {
                        // A successful connect only proves that something listens on the port.
                        // Checking the process again ties readiness to the xray instance started
                        // here.
                        if (_xrayProcess == null || _xrayProcess.HasExited)
                        {
                            throw new InvalidOperationException(
                                $"xray exited before SOCKS proxy became ready (exit code: {SafeGetExitCode(_xrayProcess)?.ToString() ?? "unknown"}).");
                        }
                        Log("XRay SOCKS proxy is ready.");
                        return;
                    }
                }
                catch (SocketException)
                {
                    // Expected while xray is still binding the local SOCKS inbound.
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    // Keep polling until the proxy is truly ready or the timeout expires.
                }

                await Task.Delay(XRaySocksReadyPollMs, token);
            }

            throw new TimeoutException($"XRay SOCKS proxy did not become ready within {XRaySocksReadyTimeoutMs}ms on {config.LocalIp}:{config.LocalPort}.");
        }

        /// <summary>
        /// Waits until XRay can complete an actual SOCKS5 CONNECT through the configured local proxy,
        /// not merely until its SOCKS TCP listener accepts connections. Without this, starting Leaf right
        /// after listener readiness can install the full-tunnel route while XRay's outbound VLESS tunnel
        /// is still initializing, leaving Windows connected to an adapter but unable to browse.
        /// </summary>
        private async Task WaitForXRayOutboundReadyAsync(XRayConfig config, CancellationToken token)
        {
            Log($"Probing XRay outbound VLESS tunnel via SOCKS5 on {config.LocalIp}:{config.LocalPort}...");

            var timeoutAt = DateTime.UtcNow.AddMilliseconds(XRayOutboundReadyTimeoutMs);
            var probeIndex = 0;

            while (DateTime.UtcNow < timeoutAt)
            {
                token.ThrowIfCancellationRequested();

                if (_xrayProcess == null || _xrayProcess.HasExited)
                {
                    throw new InvalidOperationException(
                        $"xray exited before outbound tunnel was ready (exit code: {SafeGetExitCode(_xrayProcess)?.ToString() ?? "unknown"}).");
                }

                // Endpoints are used in turn. With one entry, every probe targets the same
                // address.
                var endpoint = TrafficValidationEndpoints[probeIndex++ % TrafficValidationEndpoints.Length];
                if (await CanConnectViaSocks5Async(config.LocalIp!, config.LocalPort, endpoint.Ip, endpoint.Port, token))
                {
                    Log($"XRay outbound tunnel is ready (probed via {endpoint.Ip}:{endpoint.Port}).");
                    return;
                }

                await Task.Delay(XRaySocksReadyPollMs, token);
            }

            throw new TimeoutException($"XRay outbound tunnel did not become ready within {XRayOutboundReadyTimeoutMs}ms.");
        }

        private static async Task<bool> CanConnectViaSocks5Async(string proxyHost, int proxyPort, string targetHost, int targetPort, CancellationToken token)
        {
            try
            {
                using var client = new TcpClient(AddressFamily.InterNetwork);
                var connectTask = client.ConnectAsync(IPAddress.Parse(proxyHost), proxyPort);
                var completed = await Task.WhenAny(connectTask, Task.Delay(XRaySocksReadyPollMs, token));
                if (completed != connectTask || !client.Connected)
                {
                    return false;
                }

                // Complete the connect so any exception propagates to the catch below.
                await connectTask;

                var stream = client.GetStream();

                // RFC 1928 — SOCKS5 greeting: VER=5, NMETHODS=1, METHODS=[0x00 (no auth)].
                await stream.WriteAsync(new byte[] { 0x05, 0x01, 0x00 }, 0, 3, token);

                // Server reply: VER=5, METHOD=0x00.
                var greetingReply = new byte[2];
                await ReadExactAsync(stream, greetingReply, token);
                // Any method other than "no authentication" counts as not ready, because this
                // probe sends no credentials.
                if (greetingReply[0] != 0x05 || greetingReply[1] != 0x00)
                {
                    return false;
                }

                // RFC 1928 — CONNECT request:
                //   VER=5, CMD=CONNECT(1), RSRV=0x00, ATYP=IPv4(0x01), DST.ADDR[4], DST.PORT[2] (big-endian).
                var targetAddressBytes = IPAddress.Parse(targetHost).GetAddressBytes();
                // The port is sent big-endian. For example, 443 becomes 0x01, 0xBB because 1 * 256
                // + 187 = 443.
                var connectRequest = new byte[]
                {
                    0x05,
                    0x01,
                    0x00,
                    0x01,
                    targetAddressBytes[0],
                    targetAddressBytes[1],
                    targetAddressBytes[2],
                    targetAddressBytes[3],
                    (byte)(targetPort >> 8),
                    (byte)(targetPort & 0xFF),
                };
                await stream.WriteAsync(connectRequest, 0, connectRequest.Length, token);

                // Server reply: VER=5, REP=0x00 means "succeeded".
                var connectResponse = new byte[2];
                // Only VER and REP are read. The rest of the reply, holding the bound address, is
                // left unread because the connection is disposed right after.
                await ReadExactAsync(stream, connectResponse, token);
                return connectResponse[0] == 0x05 && connectResponse[1] == 0x00;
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
        /// Reads until the buffer is full, because a single ReadAsync can return fewer bytes than
        /// requested. A zero-byte read means the peer closed the connection.
        /// </summary>
        private static async Task ReadExactAsync(NetworkStream stream, byte[] buffer, CancellationToken token)
        {
            var offset = 0;
            while (offset < buffer.Length)
            {
                var read = await stream.ReadAsync(buffer, offset, buffer.Length - offset, token);
                if (read == 0)
                {
                    throw new EndOfStreamException("SOCKS5 connection closed before all bytes were received.");
                }

                offset += read;
            }
        }

        private void CleanupFailedStartupAttempt(XRayConfig config)
        {
            try
            {
                // Tunnel routes are removed only when discovery got far enough to know the tunnel
                // index.
                if (_tunIndex != 0)
                {
                    RemoveRoute("0.0.0.0", 1, config.TunGateway!, _tunIndex);
                    RemoveRoute("128.0.0.0", 1, config.TunGateway!, _tunIndex);
                    // Wide sweep — same reason as the main Disconnect: cleanup must work even if
                    // our known PrefixLength:1 destinations have drifted from what the kernel holds.
                    var swept = NativeRouting.DeleteRoutesByDestinationAndInterface("0.0.0.0", 0, _tunIndex);
                    if (swept > 0)
                    {
                        Log($"Removed {swept} leftover TUN default route(s) (0.0.0.0/0 on index {_tunIndex})");
                    }
                }

                // Physical routes are removed only when a gateway and index were found at connect
                // time.
                if (!string.IsNullOrWhiteSpace(_realGateway) && _realIndex != 0)
                {
                    RemovePhysicalRoutesForServer(_realGateway!, _realIndex);
                }
            }
            catch (Exception ex)
            {
                Log("Failed to clean up startup attempt: " + ex.Message);
            }
            finally
            {
                KillProcess(_xrayProcess);
                KillProcess(_leafProcess);
                _xrayProcess = null;
                _leafProcess = null;
                // The index is reset so that a later cleanup or stats sample does not act on an
                // adapter from this failed attempt.
                _tunIndex = 0;
            }
        }

        /// <summary>
        /// Polls until the SOCKS listener port can be bound again, or a timeout fires.
        /// A previous xray process that was killed may still hold the port briefly; without
        /// the wait, the new xray sees EADDRINUSE.
        /// </summary>
        private async Task WaitForPortToBeReleasedAsync(int port, int timeoutMs, CancellationToken token)
        {
            var timeoutAt = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            // Only kill a still-stale xray once during the polling loop, on the first failed bind.
            bool killedStale = false;
            while (DateTime.UtcNow < timeoutAt)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    // Binding and releasing a loopback listener on the port shows whether it is
                    // free. Success ends the wait at once.
                    var listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Start();
                    listener.Stop();
                    return;
                }
                catch (SocketException)
                {
                    // The stale-xray kill runs only on the first failed bind. Later failures just
                    // wait.
                    if (!killedStale)
                    {
                        killedStale = true;
                        KillStaleXrayOnPort(port);
                    }
                    // At 200 ms per retry, the 5000 ms timeout allows about 25 bind attempts.
                    await Task.Delay(200, token);
                }
            }
            // Final attempt to free the port if it survived both the initial kill and the poll.
            KillStaleXrayOnPort(port);
            // The wait does not throw. A port that is still held shows up as xray failing the
            // startup checks that follow.
            Log($"Warning: port {port} was not released within {timeoutMs}ms — proceeding anyway.");
        }

        /// <summary>
        /// If a previous VPN session crashed before Disconnect, xray may still be alive holding the
        /// SOCKS port. We resolve the owner PID and kill it only when its name is "xray"
        /// (defense: never kill some other process unrelated to our config).
        /// </summary>
        private void KillStaleXrayOnPort(int port)
        {
            try
            {
                var pid = NativeRouting.GetPidListeningOnPort(port);
                // A non-positive result is treated as no owner found.
                if (pid <= 0) return;
                // Don't kill ourselves.
                if (pid == Environment.ProcessId) return;

                using var p = Process.GetProcessById(pid);
                // p.ProcessName can throw if the process exited between GetProcessById and the read.
                string name;
                try { name = p.ProcessName; }
                catch { return; }
                // ProcessName has no ".exe" suffix, so only a process named exactly xray, in any
                // case, is killed.
                if (!name.Equals("xray", StringComparison.OrdinalIgnoreCase))
                {
                    Log($"Port {port} held by non-xray process '{name}' (pid {pid}) — leaving it alone");
                    return;
                }
                Log($"Port {port} held by a stale xray (pid {pid}) — killing it to free the SOCKS port");
                p.Kill();
                // WaitForExit guards against the caller immediately starting a new xray
                // while the listener socket is still bound briefly post-Kill.
                p.WaitForExit(3000);
            }
            catch (Exception ex)
            {
                Log($"KillStaleXrayOnPort({port}) failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Optimal mode means a non-empty server pool. Only in that mode are PoolServerIps added to
        /// the physical routes.
        /// </summary>
        private static bool IsOptimalMode(XRayConfig config) =>
            config.PoolServerIps != null && config.PoolServerIps.Count > 0;

        // Physical-gateway /32 for each DISTINCT IP of the dialed server pool (the configured ServerIp plus
        // PoolServerIps in optimal mode). `_poolRouteIps` is remembered so Disconnect removes exactly what we added.
        private void AddPhysicalRoutesForServer(XRayConfig config)
        {
            var ipsToRoute = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Duplicates are removed case-insensitively, and ServerIp is always first. Empty
            // entries are skipped.
            if (!string.IsNullOrWhiteSpace(config.ServerIp) && seen.Add(config.ServerIp))
            {
                ipsToRoute.Add(config.ServerIp);
            }
            if (IsOptimalMode(config))
            {
                foreach (var ip in config.PoolServerIps!)
                {
                    if (!string.IsNullOrWhiteSpace(ip) && seen.Add(ip))
                    {
                        ipsToRoute.Add(ip);
                    }
                }
            }

            Log($"Adding {ipsToRoute.Count} physical-gateway route(s) for VLESS pool " +
                $"(optimal={IsOptimalMode(config)}): {string.Join(", ", ipsToRoute)}");

            // Track which ones we successfully added so a partial AddRoute failure doesn't leave
            // phantom routes that only get cleaned up when Disconnect (never reached on error) runs.
            var addedRouteIps = new List<string>(ipsToRoute.Count);
            try
            {
                foreach (var serverIp in ipsToRoute)
                {
                    // Metric 1 on the physical gateway. The /32 prefix, not the metric, is what
                    // makes these routes win over the /1 tunnel routes.
                    AddRoute(serverIp, 32, _realGateway!, _realIndex, 1);
                    addedRouteIps.Add(serverIp);
                }
            }
            catch
            {
                // Roll back partial success. If RemoveRoute itself fails for an entry, log it and
                // keep going — best-effort cleanup is preferred over a double-throw.
                foreach (var serverIp in addedRouteIps)
                {
                    try
                    {
                        RemoveRoute(serverIp, 32, _realGateway!, _realIndex);
                    }
                    catch (Exception rollbackEx)
                    {
                        Log($"Rollback RemoveRoute({serverIp}) failed: {rollbackEx.Message}");
                    }
                }
                throw;
            }

            // The list is replaced only after every route is added. On failure the routes added so
            // far are rolled back and the exception is rethrown.
            _poolRouteIps = addedRouteIps;
        }

        private void RemovePhysicalRoutesForServer(string gateway, uint index)
        {
            if (_poolRouteIps == null || _poolRouteIps.Count == 0)
            {
                return;
            }

            Log($"Removing {_poolRouteIps.Count} physical-gateway route(s) for VLESS pool: " +
                $"{string.Join(", ", _poolRouteIps)}");

            // Snapshot and clear BEFORE iteration so a repeated cleanup does not remove the same routes twice.
            var ipsToRemove = _poolRouteIps;
            _poolRouteIps = null;

            foreach (var serverIp in ipsToRemove)
            {
                try
                {
                    // gateway and index must be the values these routes were added with, or the
                    // exact delete finds no row.
                    RemoveRoute(serverIp, 32, gateway, index);
                }
                catch (Exception ex)
                {
                    Log("RemoveRoute(" + serverIp + ") failed during cleanup: " + ex.Message);
                }
            }
        }

        private void AddRoute(string dest, byte prefix, string nextHop, uint index, uint metric)
        {
            Log($"Adding route: {dest}/{prefix} via {nextHop} on index {index} with metric {metric}");

            NativeRouting.InitializeIpForwardEntry(out var row);
            row.InterfaceIndex = index;
            row.DestinationPrefix.Prefix.si_family = 2;
            row.DestinationPrefix.Prefix.Ipv4Addr = NativeRouting.IPToUint(dest);
            row.DestinationPrefix.PrefixLength = prefix;
            row.NextHop.si_family = 2;
            row.NextHop.Ipv4Addr = NativeRouting.IPToUint(nextHop);
            row.Metric = metric;
            row.Protocol = 3; // PROTO_IP_NETMGMT.

            var resultCode = NativeRouting.CreateIpForwardEntry2(ref row);
            if (resultCode == 0)
            {
                return;
            }

            if (resultCode == RouteAlreadyExists)
            {
                Log($"Route {dest}/{prefix} already exists. Removing stale entries before retrying.");
                // Stale rows for this destination and prefix are removed on every interface, and
                // creation is tried exactly once more.
                RemoveRouteByDestination(dest, prefix);
                resultCode = NativeRouting.CreateIpForwardEntry2(ref row);
                if (resultCode == 0)
                {
                    return;
                }
            }

            // Any other result, or a second failure, throws with the numeric code.
            throw new Exception($"Failed to create route {dest}: {resultCode}");
        }

        private void RemoveRoute(string dest, byte prefix, string nextHop, uint index)
        {
            Log($"Removing route: {dest}/{prefix} via {nextHop} on index {index}");

            NativeRouting.InitializeIpForwardEntry(out var row);
            row.InterfaceIndex = index;
            row.DestinationPrefix.Prefix.si_family = 2;
            row.DestinationPrefix.Prefix.Ipv4Addr = NativeRouting.IPToUint(dest);
            row.DestinationPrefix.PrefixLength = prefix;
            row.NextHop.si_family = 2;
            row.NextHop.Ipv4Addr = NativeRouting.IPToUint(nextHop);

            var resultCode = NativeRouting.DeleteIpForwardEntry2(ref row);
            switch (resultCode)
            {
                case 0:
                    break;
                case RouteFileNotFound:
                    // ERROR_FILE_NOT_FOUND: already absent.
                    break;
                // This is also treated as already absent.
                case RouteNotFound:
                    break;
                default:
                    Log($"Warning: Failed to remove route {dest}: {resultCode}");
                    break;
            }

            // A destination sweep always follows the exact delete. It catches rows whose next hop
            // or interface no longer match the values passed here.
            RemoveRouteByDestination(dest, prefix);
        }

        private void StartNetworkMonitoring()
        {
            // Unsubscribing first keeps one handler registered even when a connection is
            // established more than once.
            NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
            NetworkChange.NetworkAddressChanged += OnNetworkChanged;
            Log("Network monitoring started");
        }

        private void HandleNetworkChange()
        {
            // Network changes are ignored unless the tunnel is up and a config is set.
            if (_config == null || State != VpnState.ConnectionSucceed)
            {
                return;
            }

            lock (_routeLock)
            {
                try
                {
                    // Candidates are up, non-loopback and not WinTUN-typed, so the tunnel adapter
                    // can never be chosen as the physical path. The sort key is 0 for the
                    // interface already in use and 1 for the others. Because OrderBy is stable,
                    // the current interface is kept as long as it still has an IPv4 gateway.
                    var nextInterface = NetworkInterface.GetAllNetworkInterfaces()
                        .Where(ni =>
                            ni.OperationalStatus == OperationalStatus.Up
                            && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback
                            && ni.NetworkInterfaceType != WinTunInterfaceType)
                        .OrderBy(ni => ni.GetIPProperties().GetIPv4Properties()?.Index != _realIndex ? 1 : 0)
                        .FirstOrDefault(ni => ni.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork));

                    Log("Detected network changes");

                    if (nextInterface == null)
                    {
                        return;
                    }

                    var properties = nextInterface.GetIPProperties();
                    var gatewayAddr = properties.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString();
                    var ipv4 = properties.GetIPv4Properties();

                    // With no IPv4 gateway on the chosen interface, the gateway and index saved at
                    // connect time stay in use. Routes are re-applied in case the OS dropped them,
                    // and the tunnel stays up.
                    if (gatewayAddr == null || ipv4 == null)
                    {
                        Log("Network change: no IPv4 gateway on best interface — keeping current gateway, re-applying routes");
                        // Keep _realGateway/_realIndex from Connect; still re-add tunnel split-routes if the OS
                        // dropped them. Do NOT go Disconnected here.
                        if (_realGateway != null)
                        {
                            AddPhysicalRoutesForServer(_config);
                        }
                        PrepareTunnelRoutes();
                        Log("Routes re-applied after network change (tunnel kept up, no disconnect)");
                        return;
                    }

                    var index = (uint)ipv4.Index;

                    // A change in either the gateway address or the interface index counts as a
                    // move to a new physical path.
                    if (gatewayAddr != _realGateway || index != _realIndex)
                    {
                        Log($"Gateway change: {_realGateway} (Idx: {_realIndex}) -> {gatewayAddr} (Idx: {index})");
                        // The old /32 routes are removed with the old gateway and index before the
                        // fields are overwritten. Deleting a route only matches when the same next
                        // hop and interface are given that were used to add it.
                        try { RemovePhysicalRoutesForServer(_realGateway!, _realIndex); } catch { /* best-effort */ }
                        _realGateway = gatewayAddr;
                        _realIndex = index;
                    }

                    if (_realGateway != null)
                    {
                        AddPhysicalRoutesForServer(_config);
                    }
                    PrepareTunnelRoutes();
                    Log("Routes re-applied after network change (tunnel kept up, no disconnect)");
                }
                catch (Exception ex)
                {
                    Log("Failed to handle network change: " + ex.Message + "\n" + ex.StackTrace);
                }
            }
        }

        private void PrepareTunnelRoutes()
        {
            if (_config == null)
            {
                return;
            }

            // Every existing /1 row for these prefixes is removed first, whatever its interface.
            // Re-applying after a network change therefore replaces the rows rather than adding a
            // second copy.
            RemoveRouteByDestination("0.0.0.0", 1);
            RemoveRouteByDestination("128.0.0.0", 1);
            AddRoute("0.0.0.0", 1, _config.TunGateway!, _tunIndex, 5);
            AddRoute("128.0.0.0", 1, _config.TunGateway!, _tunIndex, 5);
        }

        private NetworkInterface? FindWinTunInterface(string? preferredName, bool exactNameOnly, out List<NetworkInterface> matchingAdapters)
        {
            // Only adapters that are up are considered during discovery, so an installed but idle
            // adapter is not picked.
            var candidates = FindCandidateTunAdapters(includeOnlyUp: true);

            if (exactNameOnly)
            {
                matchingAdapters = candidates
                    .Where(ni => string.Equals(ni.Name, preferredName, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // In exact mode only the adapter name is compared, case-insensitively. There is no
                // description match and no "tun" fallback.
                return matchingAdapters.FirstOrDefault();
            }

            if (!string.IsNullOrWhiteSpace(preferredName))
            {
                // A name equal to preferredName or a description containing it counts as a match.
                // Sorting by name keeps the pick the same from one poll to the next.
                matchingAdapters = candidates
                    .Where(ni =>
                        string.Equals(ni.Name, preferredName, StringComparison.OrdinalIgnoreCase)
                        || ni.Description.IndexOf(preferredName, StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderBy(ni => ni.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (matchingAdapters.Count >= 1)
                {
                    return matchingAdapters[0];
                }
            }

            // When preferredName is empty or matches nothing, any WinTUN adapter with "tun" in its
            // name or description is accepted.
            matchingAdapters = candidates
                .Where(ni =>
                    ni.Description.IndexOf("tun", StringComparison.OrdinalIgnoreCase) >= 0
                    || ni.Name.IndexOf("tun", StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(ni => ni.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            return matchingAdapters.FirstOrDefault();
        }

        private static List<NetworkInterface> FindCandidateTunAdapters(bool includeOnlyUp)
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.NetworkInterfaceType == WinTunInterfaceType
                             && (!includeOnlyUp || ni.OperationalStatus == OperationalStatus.Up))
                .ToList();
        }

        private void LogMatchingTunAdapters(string stage, string? preferredName, bool includeOnlyUp, IEnumerable<NetworkInterface>? adapters = null)
        {
            // When no list is passed, the adapters are enumerated again, using the same type and
            // status filter as discovery.
            adapters ??= FindCandidateTunAdapters(includeOnlyUp);
            var adapterList = adapters.ToList();
            var diagnostics = adapterList.Count == 0
                ? "<none>"
                : string.Join(", ", adapterList.Select(FormatTunAdapterDetails));

            Log($"{stage}: found {adapterList.Count} WinTun candidate(s) for preferredName='{preferredName ?? "<none>"}': {diagnostics}");
        }

        private static string FormatTunAdapterDetails(NetworkInterface adapter)
        {
            return $"Name=\"{adapter.Name}\" | Description=\"{adapter.Description}\" | Id={adapter.Id} | Status={adapter.OperationalStatus}";
        }

        private void StartBytesMonitoring()
        {
            // Any earlier monitor is stopped first, so only one sampling loop runs at a time.
            StopBytesMonitoring();

            // The baselines make the counts per session. Example: an adapter counter of 10000 at
            // start and 12500 later is reported as 2500. Each restart takes a new baseline.
            _sessionBytesReceivedBaseline = 0;
            _sessionBytesSentBaseline = 0;

            try
            {
                // The tunnel adapter is found by interface index, not by name. If it is missing,
                // the baseline stays 0 and the adapter's total counters are reported.
                var tunAdapter = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => NetworkInterfaceUtils.GetInterfaceIndex(n) == _tunIndex);

                if (tunAdapter != null)
                {
                    var initialStats = tunAdapter.GetIPStatistics();
                    _sessionBytesReceivedBaseline = initialStats.BytesReceived;
                    _sessionBytesSentBaseline = initialStats.BytesSent;
                }
            }
            catch
            {
                // NetworkInterface enumeration on an adapter in transition can throw; ignored (best-effort stats only).
            }

            _bytesStatsCts = new CancellationTokenSource();
            var token = _bytesStatsCts.Token;
            var delayMs = _bytesStatsInterval;
            _bytesStatsTask = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // The interval is read again on every tick, so a new positive value applies
                        // from the next sample. A value of zero or less keeps the last one.
                        if (_bytesStatsInterval > 0)
                        {
                            delayMs = _bytesStatsInterval;
                        }
                        await Task.Delay(delayMs, token);
                        if (_tunIndex == 0)
                        {
                            continue; // tunIndex not set yet; skip sample
                        }

                        var adapters = NetworkInterface.GetAllNetworkInterfaces();
                        var tunAdapter = adapters.FirstOrDefault(n => NetworkInterfaceUtils.GetInterfaceIndex(n) == _tunIndex);

                        if (tunAdapter != null)
                        {
                            var stats = tunAdapter.GetIPStatistics();
                            var received = stats.BytesReceived - _sessionBytesReceivedBaseline;
                            var sent = stats.BytesSent - _sessionBytesSentBaseline;
                            BytesReceived?.Invoke(this, new BytesResponseEventArgs(received, sent));
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    catch
                    {
                        // Tunnel adapter stats are best-effort; next polling tick may succeed.
                    }
                }
            }, token);
        }

        private void StopBytesMonitoring()
        {
            try
            {
                _bytesStatsCts?.Cancel();
                _bytesStatsCts?.Dispose();
            }
            catch
            {
                // Cancellation source may already be disposed; ignored.
            }

            _bytesStatsCts = null;
            _bytesStatsTask = null;
        }

        private void KillProcess(Process? process)
        {
            if (process == null)
            {
                return;
            }

            try
            {
                // The handlers are detached before the kill. Otherwise Process_Exited would report
                // this deliberate kill as an engine or tunnel failure and start another
                // Disconnect.
                process.Exited -= Process_Exited;
                process.OutputDataReceived -= Process_OutputReceived;
                process.ErrorDataReceived -= Process_OutputReceived;
            }
            catch
            {
                // Process may already be gone — handlers are best-effort and not required for safe kill.
            }

            try
            {
                if (!process.HasExited)
                {
                    Log($"Killing process: {process.Id} {process.ProcessName}");
                    // Child processes of xray or leaf are killed too. The wait below lets the
                    // process release its sockets before a new instance binds the same port.
                    process.Kill(entireProcessTree: true);
                    // After Kill the process takes a moment to release its handles. Give Windows up to
                    // 5s to acknowledge exit; if that fails the listening socket can linger briefly.
                    if (!process.WaitForExit(5000))
                    {
                        Log("Process did not exit within 5s after Kill — port may remain held briefly");
                    }
                }
            }
            catch (Exception ex)
            {
                Log("KillProcess: ignoring exception (process already gone): " + ex.Message);
            }

            try
            {
                // The Process object is disposed whether or not the kill succeeded.
                process.Dispose();
            }
            catch
            {
                // Process reference already freed elsewhere; swallow.
            }
        }

        private Process StartBackgroundProcess(string fileName, string configPath)
        {
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("Binary not found: " + fileName);
            }

            if (!File.Exists(configPath))
            {
                throw new FileNotFoundException("Config not found: " + configPath);
            }

            var workingDirectory = Path.GetDirectoryName(fileName);
            if (string.IsNullOrWhiteSpace(workingDirectory))
            {
                throw new InvalidOperationException("Failed to resolve working directory for binary: " + fileName);
            }

            var process = new Process
            {
                EnableRaisingEvents = true,
                StartInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    WorkingDirectory = workingDirectory,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                }
            };
            // ArgumentList passes the config path as a single argument, so paths with spaces need
            // no manual quoting.
            process.StartInfo.ArgumentList.Add("-c");
            process.StartInfo.ArgumentList.Add(configPath);
            process.OutputDataReceived += Process_OutputReceived;
            process.ErrorDataReceived += Process_OutputReceived;
            process.Exited += Process_Exited;

            process.Start();

            // If this service dies before the tunnel tears down, the tracked children are killed
            // instead of leaking them.
            ChildProcessTracker.Add(process);

            Log("Started " + Path.GetFileName(fileName) + " with config: " + configPath);

            // The asynchronous reads can only begin after Start. The output goes to "xray.log" or
            // "leaf.log" through Process_OutputReceived.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // StartupRetryDelayMs is reused here as an early-exit window. A process that exits
            // within 1000 ms is treated as failed to start. Every successful start therefore
            // blocks for one full second.
            if (process.WaitForExit(StartupRetryDelayMs))
            {
                var exitCode = SafeGetExitCode(process);
                throw new InvalidOperationException($"{Path.GetFileNameWithoutExtension(fileName)} exited immediately with code {exitCode}. Config: {configPath}");
            }

            return process;
        }

        private void OnNetworkChanged(object? sender, System.EventArgs eventArgs)
        {
            if (State != VpnState.ConnectionSucceed || _config == null)
            {
                return;
            }

            // Each event cancels the pending delay and replaces its source. A burst of address
            // changes therefore leads to a single route re-apply after the last event.
            CancellationToken token;
            lock (_routeLock)
            {
                _networkChangeCts?.Cancel();
                _networkChangeCts?.Dispose();
                _networkChangeCts = new CancellationTokenSource();
                token = _networkChangeCts.Token;
            }

            // Capture current generation BEFORE the delay. If a Disconnect+Connect cycle happens
            // during the delay, a wake-up would otherwise call HandleNetworkChange against a
            // different connection, which would leave stale gateway values.
            long generationAtStart = System.Threading.Interlocked.Read(ref _connectGeneration);

            _ = Task.Run(async () =>
            {
                try
                {
                    // This is the debounce window. Routes are handled only after 2000 ms pass with
                    // no newer event.
                    await Task.Delay(2000, token);
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    // A different generation means a Connect ran during the delay, and the
                    // captured gateway state no longer belongs to this wake-up.
                    long gen = System.Threading.Interlocked.Read(ref _connectGeneration);
                    if (gen != generationAtStart)
                    {
                        Log($"OnNetworkChanged skipping HandleNetworkChange — generation changed ({generationAtStart} → {gen})");
                        return;
                    }
                    // Re-check the live state to avoid acting on a network change while we are in
                    // the middle of tearing down (Disconnect could have run between captures).
                    if (State != VpnState.ConnectionSucceed || _config == null)
                    {
                        return;
                    }
                    HandleNetworkChange();
                }
                catch (OperationCanceledException)
                {
                    // Pending debounce cancelled when a newer route-change event arrived
                    // (or teardown cancelled the monitor). Safe to swallow.
                }
                catch (Exception ex)
                {
                    Log("Debounce task error: " + ex.Message);
                }
            }, token);
        }

        private void Process_OutputReceived(object sender, DataReceivedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(e.Data) || _logger == null)
            {
                return;
            }

            var process = sender as Process;
            _logger.Log(e.Data, GetProcessLogName(process) + ".log");
        }

        private void Process_Exited(object? sender, System.EventArgs eventArgs)
        {
            try
            {
                var process = sender as Process;
                // Exits of processes that are no longer current are ignored. This covers instances
                // from a failed attempt, which are replaced or set to null after cleanup.
                if (process != _xrayProcess && process != _leafProcess)
                {
                    return;
                }

                var details = GetProcessExitDetails(process);
                Log($"Detected process exit: {details}");

                // _disconnectRequested is set at the top of PerformTeardown(), so any process exit
                // observed while we're actively disconnecting is ours and is not reported as an error.
                if (!_disconnectRequested && State != VpnState.Disconnecting && State != VpnState.Disconnected)
                {
                    // An exit of the leaf process is reported as a tunnel failure. An exit of any
                    // other tracked process, meaning xray, is reported as an engine failure.
                    var errorCode = process == _leafProcess ? "TUNNEL_FAILED" : "ENGINE_FAILED";
                    ReportError(ManagementSocketError.ConnectionFail, XRayConnectError.BuildPayload(errorCode, $"{details} exited unexpectedly"));
                }

                // Teardown always follows an exit, even a reported one. Disconnect is run on the
                // thread pool so that it, and its waits on process exit, do not block the exit
                // callback. It returns at once if already Disconnected, and _teardownLock
                // serializes repeated calls.
                _ = Task.Run(() => Disconnect());
            }
            catch (Exception ex)
            {
                Log("Exception caught on process exit: " + ex.Message);
            }
        }

        private string GetProcessLogName(Process? process)
        {
            // The process is matched by reference against the current fields. Once they are
            // cleared, any process is logged as "process".
            if (process == _xrayProcess)
            {
                return "xray";
            }

            if (process == _leafProcess)
            {
                return "leaf";
            }

            return "process";
        }

        private string GetProcessExitDetails(Process? process)
        {
            if (process == null)
            {
                return "unknown";
            }

            var name = GetProcessLogName(process);
            var exitCode = SafeGetExitCode(process);
            try
            {
                return $"{name} (PID: {process.Id}, ExitCode: {exitCode})";
            }
            catch
            {
                return $"{name} (ExitCode: {exitCode})";
            }
        }

        private static int? SafeGetExitCode(Process? process)
        {
            try
            {
                // null means the process is null, has not exited, or its exit code could not be
                // read.
                return process == null ? null : (process.HasExited ? process.ExitCode : null);
            }
            catch
            {
                return null;
            }
        }

        private void ThrowIfBackgroundProcessesExited()
        {
            if (_xrayProcess == null || _xrayProcess.HasExited)
            {
                throw new InvalidOperationException($"xray exited unexpectedly with code {SafeGetExitCode(_xrayProcess)?.ToString() ?? "unknown"}.");
            }

            if (_leafProcess == null || _leafProcess.HasExited)
            {
                throw new InvalidOperationException($"leaf exited unexpectedly with code {SafeGetExitCode(_leafProcess)?.ToString() ?? "unknown"}.");
            }
        }

        private void ReportError(ManagementSocketError error, string message, Exception? exception = null)
        {
            Log(message);
            // When no exception is given, the event args receive null.
            var errorEventArgs = new SocketErrorEventArgs(error, exception ?? null!) { Message = message };
            ErrorOccured?.Invoke(this, errorEventArgs);
        }

        private void RemoveRouteByDestination(string destination, byte prefixLength)
        {
            try
            {
                var removedCount = NativeRouting.DeleteRoutesByDestination(destination, prefixLength);
                if (removedCount > 0)
                {
                    Log($"Removed {removedCount} existing route(s) for {destination}/{prefixLength}");
                }
            }
            catch (Exception ex)
            {
                // Best-effort "make sure no duplicate already exists" step; swallow but log so a
                // permission issue is diagnosable.
                Log($"RemoveRouteByDestination({destination}/{prefixLength}) failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Logs a message via the injected logger, or to the console with a "[VLESS]" prefix when
        /// no logger is set.
        /// </summary>
        private void Log(string msg)
        {
            if (_logger != null)
            {
                _logger.Log(msg);
                return;
            }
            Console.WriteLine($"[VLESS] {msg}");
        }
    }
}
