/*
 * Runs the VPN session: it starts the client registered for the chosen protocol, stops it, and
 * turns the clients' state events into CurrentState, DisplayedVpnState and messages. Each connect,
 * user disconnect and route-loss stop bumps a shared operation sequence. Async work captures that
 * number and gives up once a newer operation owns the session. Client events pass through
 * VpnClient_StateReceived into SetCurrentState, which judges whether a drop is an unexpected
 * break; if so it keeps the display on Connecting and arms a recovery watchdog. OpenVPN sessions
 * can be restarted or stopped from outside under a shared try-lock, and startup restores the last
 * connection or applies the auto-connect setting.
 */
using beltetro.ellaLin.Core.Helpers;
using CommunityToolkit.Mvvm.Messaging;
using H.Wfp;
using beltetro.ellaLin;
using beltetro.ellaLin.Core.Interop;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Providers.Protocols;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Messages.Server;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using VpnManager.Abstracts;
using VpnManager.Abstracts.Entities;
using VpnManager.Abstracts.Interfaces;
using VpnManager.AmneziaWG.Core;
using VpnManager.Native.Core;
using VpnManager.Native.Infrastructure;
using VpnManager.OpenVPN.Core;
using VpnManager.OpenVPN.Core.Tap;
using VpnManager.OpenVPN.Infrastructure;
using VpnManager.WireGuard.Infrastructure;
using VpnManager.XRay.Core;
using VpnManager.XRay.Infrastructure;
using ILogger = beltetro.ellaLin.Models.Interfaces.ILogger;
using VpnProtocol = beltetro.ellaLin.Models.Enums.VpnProtocol;

namespace beltetro.ellaLin.Core.Services;

/// <summary>
/// Keeps one client per protocol in the client manager and owns the session flags. These flags are
/// touched from the UI, from client callbacks and from thread-pool tasks, so the sequence and
/// cancellation fields go through Interlocked and the cross-thread flags are volatile.
/// </summary>
public class VpnService : beltetro.ellaLin.Models.Interfaces.IVpnService, IDisposable
{
    /// <summary>
    /// How long a broken session may stay in Connecting before the watchdog tears it down;
    /// ShouldTearDownStuckRecovery uses it too. Example: a session that broke at t=0 and is still
    /// connecting at t=90 s is torn down.
    /// </summary>
    internal static readonly TimeSpan RecoveryWatchdogTimeout = TimeSpan.FromSeconds(90);
    /// <summary>
    /// Milliseconds waited before selecting the optimal server or the configured auto-connect
    /// server at startup.
    /// </summary>
    private const int DelayBeforeReconnect = 1500;
    /// <summary>
    /// Stats interval set on every client at construction, and set again on the client that reports
    /// Connected.
    /// </summary>
    private const int BytesStatsInterval = 2000;
    private const int ConnectionTimeoutMs = 30000;
    /// <summary>
    /// Value of the Protocol setting that means Auto; any other byte is cast straight to
    /// VpnProtocol.
    /// </summary>
    private const byte AutoProtocolCode = 255;
    // Grace for OpenVPN to exit on its own before we kill it.
    private static readonly TimeSpan OpenVpnRestartGracefulExitWait = TimeSpan.FromSeconds(4);
    /// <summary>
    /// Fixed identity of the Wintun adapter kept for XRay; a WireGuard connect first removes the
    /// adapters this controller owns.
    /// </summary>
    private static readonly Guid PersistentAdapterGuid = new("9020088D-FCE6-4284-87A6-0A88E1399677");

    /// <summary>
    /// Set when the Optimum auto-connect is wanted before any optimal server has been reported;
    /// OnOptimalServerRefreshed consumes it once.
    /// </summary>
    private bool _needConnectToOptimal;
    /// <summary>
    /// Makes OnServersLoaded act only on its first message.
    /// </summary>
    private bool _isServersLoaded;
    /// <summary>
    /// True from the XRay Connect call until the next Disconnect; SetCurrentState uses it to send a
    /// fresh XRay Connected through the traffic check instead of showing Connected at once.
    /// </summary>
    private volatile bool _isConnectingByXray = false;
    /// <summary>
    /// State before the latest change; SetCurrentState reads it as the previous state when judging
    /// a break.
    /// </summary>
    private VpnState _lastVpnState = VpnState.Disconnected;
    /// <summary>
    /// Latest server from OptimalServerRefreshedMessage, possibly null; the Optimum auto-connect at
    /// startup uses it.
    /// </summary>
    private Server _lastOptimalServer = null;

    private readonly ILogger _logger = ServiceLocator.Logger;
    private readonly VpnConfigService _configService;
    private readonly IVpnClientManager _vpnClientManager;
    private readonly IServersService _serversService;
    private readonly IAutomationService _automationService;
    private readonly WindowsDnsManager _windowsDnsManager = new();
    /// <summary>
    /// Wintun adapter that XRay needs present and WireGuard needs removed; disposed in Dispose.
    /// </summary>
    private readonly WintunAdapterController _persistentAdapter;

    /// <summary>
    /// Cancels the client Connect call of the current start attempt. Disconnect cancels it through
    /// CancelVpnConnection, but only while no newer attempt has replaced it.
    /// </summary>
    private CancellationTokenSource _connectCts;
    /// <summary>
    /// Cancels the 30 s connection timeout; Disconnect cancels it, and so does SetCurrentState on
    /// Connected or Disconnected.
    /// </summary>
    private CancellationTokenSource _timeoutCts;
    /// <summary>
    /// Token for the wait at the start of a connect; a server change, a broken-tunnel teardown or a
    /// user disconnect cancels it.
    /// </summary>
    private CancellationTokenSource _reconnectCts;
    private VpnState _displayedVpnState = VpnState.Disconnected;
    public Server CurrentServer { get; private set; }
    public VpnState CurrentState { get; private set; }
    public VpnProtocol? CurrentProtocol { get; private set; }
    /// <summary>
    /// Set when SetCurrentState sees an unexpected drop from Connected. It is cleared when a
    /// Connected recovers the session, when the XRay check passes, on a user disconnect, or when a
    /// dropped restart reverts it. While it is true, failures keep the display at Connecting
    /// instead of Disconnected.
    /// </summary>
    public bool IsConnectionBroken { get; set; } = false;
    /// <summary>
    /// Set by ConnectCoreAsync when a connect targets a server other than the active one; cleared
    /// by EndServerChange or a user disconnect. Drops during the switch are not counted as breaks.
    /// </summary>
    public bool IsChangingServer { get; set; } = false;
    /// <summary>
    /// Bumped by each non-Auto connect, each user disconnect and the route-loss stop; async work
    /// captures it and gives up once the value no longer matches.
    /// </summary>
    private long _operationSeq;
    /// <summary>
    /// Operation sequence that was current when Disconnect began tearing down an active session, or
    /// -1 after a connect resets it. While it equals _operationSeq, the drop that follows counts as
    /// app-initiated.
    /// </summary>
    private long _appDisconnectSeq = -1;
    // Holds the operation sequence whose OpenVPN session may be restarted by the route-loss recovery.
    private long _openVpnSoftReconnectSeq = -1;
    // Set only by a user disconnect (or the route-loss stop); a new connect clears it.
    private volatile bool _userDisconnectRequested;

    // Stuck recovery sessions are bounded by the watchdog.
    private CancellationTokenSource _recoveryWatchdogCts;
    // Post-CONNECTED XRay traffic check.
    private CancellationTokenSource _xrayVerificationCts;
    // Serializes OpenVPN session restarts and route-loss stops.
    private int _openVpnRestartInProgress;

    /// <summary>
    /// Current operation sequence, for callers that later pass it to RestartOpenVpnSession or
    /// StopOpenVpnSessionForRouteLoss.
    /// </summary>
    public long OperationSequence => Interlocked.Read(ref _operationSeq);

    /// <summary>
    /// True when any part of the VPN session is active or awaiting recovery, including the broken
    /// window during which the client has already dropped but the recovery will rebuild it.
    /// </summary>
    public bool IsSessionActive => CurrentState.IsActive() || IsConnectionBroken || IsChangingServer
                                   || (DisplayedVpnState is VpnState.Connected or VpnState.Connecting)
                                   || ServiceLocator.AutoProtocolConnectService.IsAutoConnecting;

    // True while a session is unstable (recovery or Auto cycle): connect errors stay silent
    // while something else is already bringing the VPN back.
    public bool ShouldSuppressConnectErrors => IsConnectionBroken || ServiceLocator.AutoProtocolConnectService.IsAutoConnecting;

    /// <summary>
    /// State shown to the user, which can differ from CurrentState. During recovery or a server
    /// switch it stays Connecting while the client is Disconnected, and for XRay it reaches
    /// Connected only after the traffic check.
    /// </summary>
    public VpnState DisplayedVpnState
    {
        get => _displayedVpnState;
        set
        {
            // Only a real change has side effects, so setting the same value again sends no
            // message and starts no new HTTP pool generation.
            if (_displayedVpnState != value)
            {
                _displayedVpnState = value;

                // States the factory marks as boundaries start a new HTTP pool generation, tagged
                // with the state for its log.
                if (AppHttpClientFactory.IsPoolGenerationBoundary(value))
                {
                    AppHttpClientFactory.StartNewPoolGeneration($"displayed VPN state {value}");
                }

                // The app's DNS resolver counts the tunnel as up only for Connected; Connecting
                // and Disconnecting count as down.
                AppDnsResolver.SetTunnelConnected(value == VpnState.Connected);
                WeakReferenceMessenger.Default.Send(new DisplayedVpnStateChangedMessage(value));
            }
        }
    }

    // True while the app's current disconnect has not been consumed by a newer operation.
    private bool IsAppDisconnectPending => Interlocked.Read(ref _appDisconnectSeq) == Interlocked.Read(ref _operationSeq);

    /// <summary>
    /// Public view of IsAppDisconnectPending.
    /// </summary>
    public bool IsTeardownPending => IsAppDisconnectPending;

    /// <summary>
    /// Display to use when a session is not active: Connecting during recovery, so the UI does not
    /// drop to Disconnected between attempts; otherwise Disconnected.
    /// </summary>
    private VpnState InactiveDisplayedState => IsConnectionBroken ? VpnState.Connecting : VpnState.Disconnected;
    public event EventHandler<VpnState> StateReceived;

    public event EventHandler<BytesResponseEventArgs> BytesReceived;

    /// <summary>
    /// Builds and registers one client per protocol, all logging through the app logger, then
    /// subscribes to the clients' state and byte events and to the three server messages.
    /// </summary>
    public VpnService()
    {
        _serversService = ServiceLocator.ServersService;
        _automationService = ServiceLocator.AutomationService;
        _configService = (VpnConfigService)ServiceLocator.VpnConfigService;
        _vpnClientManager = new VpnClientManager();
        // Runs once per service instance, before any client is created.
        MigrateLegacySplitTunnelIps();

        // The program's logger (LoggerService) is the log sink of the VPN clients too.
        var clientLogger = (VpnManager.Abstracts.Interfaces.ILogger)_logger;
        // The second argument is the adapter name; ConnectCoreAsync passes the same name to
        // EnsureTapAdapter.
        var ovpnClient = new OpenVpnClient(Constants.OpenVpnFolder, "beltetro.name VPN", clientLogger);
        ovpnClient.EnableNativeLogging("OpenVPN.log");
        ovpnClient.BytesStatsInterval = BytesStatsInterval;
        // OpenVPN client errors are only logged; the session state still comes through
        // VpnStateChanged.
        ovpnClient.ErrorOccurred += OnOpenVpnClientError;
        var awgClient = new AmneziaWgClient("beltetro.ellaLin", clientLogger);
        awgClient.EnableNativeLogging("WireGuard.log");
        awgClient.BytesStatsInterval = BytesStatsInterval;

        var l2tpPptpClient = new NativeVpnClient("beltetro.ellaLin", clientLogger);
        l2tpPptpClient.EnableNativeLogging("L2TP_PPTP.log");
        l2tpPptpClient.BytesStatsInterval = BytesStatsInterval;
        var xrayFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XRay", "ExternalBinaries");
        var xrayClient = new VlessClientHe(
            Path.Combine(xrayFolder, "xray.exe"),
            Path.Combine(xrayFolder, "leaf.exe"),
            clientLogger);
        xrayClient.EnableNativeLogging("Xray.log");
        xrayClient.BytesStatsInterval = BytesStatsInterval;
        // The XRay client and the adapter controller below are given the same adapter name.
        xrayClient.PersistentAdapterName = "beltetroVPN";
        _persistentAdapter = new WintunAdapterController("beltetroVPN", PersistentAdapterGuid, "beltetroVPN", clientLogger);

        _vpnClientManager.RegisterClient(VpnManager.Abstracts.Entities.VpnProtocol.OpenVPN, ovpnClient);
        _vpnClientManager.RegisterClient(VpnManager.Abstracts.Entities.VpnProtocol.AmneziaWG, awgClient);
        _vpnClientManager.RegisterClient(VpnManager.Abstracts.Entities.VpnProtocol.L2TP, l2tpPptpClient);
        // The same instance is registered under both keys; Disconnect and the state handler look
        // it up by the key the current protocol maps to.
        _vpnClientManager.RegisterClient(VpnManager.Abstracts.Entities.VpnProtocol.PPTP, l2tpPptpClient);
        _vpnClientManager.RegisterClient(VpnManager.Abstracts.Entities.VpnProtocol.XRay, xrayClient);
        // State changes from every client funnel into VpnClient_StateReceived, which drops events
        // from clients other than the current protocol's.
        _vpnClientManager.VpnStateChanged += VpnClient_StateReceived;
        _vpnClientManager.VpnBytesReceived += VpnClient_BytesReceived;

        // The messenger holds this service weakly; these handlers drive connects from server
        // selection and at startup.
        WeakReferenceMessenger.Default.Register<SelectedServerChangedMessage>(this, OnSelectedServerChanged);
        WeakReferenceMessenger.Default.Register<ServersLoadedMessage>(this, OnServersLoaded);
        WeakReferenceMessenger.Default.Register<OptimalServerRefreshedMessage>(this, OnOptimalServerRefreshed);
    }

    // Removes the legacy VPN service endpoints seeded into the split tunnel IP list by older
    // builds, but only when the list contains nothing else.
    private static void MigrateLegacySplitTunnelIps()
    {
        // Example: a list holding exactly these two addresses is cleared; a list with these two
        // plus one other address is kept whole, with nothing removed.
        var legacyIps = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "203.0.113.10", "203.0.113.11",
        };

        var splitTunnelProvider = ProviderLocator.SplitTunnelIpProvider;
        var currentIps = splitTunnelProvider.GetIpAddresses();
        // The Count check keeps an empty list untouched, since All is true for an empty sequence.
        if (currentIps.Count > 0 && currentIps.All(ip => legacyIps.Contains(ip)))
        {
            splitTunnelProvider.ClearIpAddresses();
        }
    }
    public async Task ConnectAsync(Server? server = null)
    {
        // Read from settings on each call; 0 when unset.
        var protocol = SettingsProvider.Instance.GetSetting("Protocol", (byte)0);

        // Auto is resolved into a concrete protocol by the Auto connect service.
        if (protocol == AutoProtocolCode)
        {
            // Auto returns before the sequence is bumped and before the user-disconnect flag is
            // cleared.
            await ServiceLocator.AutoProtocolConnectService.ConnectAutoAsync(server);
            return;
        }

        // The number captured here is checked after every await in ConnectCoreAsync, so a second
        // ConnectAsync arriving mid-await makes this attempt stop at its next check.
        var operationSeq = Interlocked.Increment(ref _operationSeq);

        // This connect starts a new session outside any user disconnect.
        _userDisconnectRequested = false;

        var obfuscations = ProviderLocator.ObfuscationProvider.GetObfuscations((VpnProtocol)protocol);
        ServiceLocator.Logger.LogInformation($"Start connecting to VPN. {server?.Id ?? -1}. Server: {server?.Name}. Protocol: {(VpnProtocol)protocol}. Obf: {obfuscations}");

        try
        {
            await ConnectCoreAsync(server, protocol, obfuscations, operationSeq);
        }
        finally
        {
            // The release of an in-flight server change is scoped to its own attempt, so a
            // connect that was abandoned for a newer one cannot clear that newer connect.
            EndServerChange(operationSeq);
        }
    }

    /// <summary>
    /// Runs one connect attempt. It tears down an active session that belongs to another server or
    /// is broken, waits for Disconnected, then starts the client for the protocol. After each await
    /// it checks IsSuperseded and the start token, and once a newer operation owns the session it
    /// returns or breaks without touching state. Errors reach the catch, which resets state only
    /// for an attempt that is still current.
    /// </summary>
    private async Task ConnectCoreAsync(Server server, byte protocol, string obfuscations, long operationSeq)
    {
        var serverChangeStarted = false;
        if (CurrentState.IsActive())
        {
            // Null ids compare equal in C#, so a null server and a current server without an id
            // count as the same; a null server against a current server that has an id counts as a
            // switch.
            var sameServer = server?.Id == CurrentServer?.Id;
            if (!sameServer)
            {
                // Set before Disconnect so the drop that follows is not judged a break and the
                // display goes to Connecting rather than Disconnecting.
                IsChangingServer = true;
                serverChangeStarted = true;

                try
                {
                    ServiceLocator.Logger.LogInformation($"Cancelling reconnect task. {CurrentServer?.Id ?? -1}");

                    // Cancels the wait of any earlier connect still polling
                    // WaitForDisconnectAsync.
                    _reconnectCts?.Cancel();
                    Disconnect();
                }
                catch (Exception ex)
                {
                    ServiceLocator.Logger.LogError("Error while cancelling reconnect: " + ex.Message);
                }
            }
        }

        // A tunnel still CONNECTED but marked broken is torn down and replaced by this connect.
        if (!serverChangeStarted && CurrentState == VpnState.Connected && IsConnectionBroken)
        {
            try
            {
                _logger.LogInformation($"Connect to server {CurrentServer?.Id ?? -1}: its tunnel is marked broken; tearing it down instead of reusing it.");
                _reconnectCts?.Cancel();
                Disconnect();
            }
            catch (Exception ex)
            {
                _logger.LogError("Error while tearing down the broken tunnel: " + ex.Message);
            }
        }

        // Shown before the wait so the UI reacts at once, even though the wait can take up to 30
        // s.
        DisplayedVpnState = VpnState.Connecting;
        // The new source replaces the old one without cancelling it.
        _reconnectCts = new CancellationTokenSource();
        var connectToken = _reconnectCts.Token;

        try
        {
            // Returns when CurrentState reaches Disconnected or after 30 s. A cancel throws into
            // the empty catch, and the checks below decide what happens next.
            await WaitForDisconnectAsync(connectToken);
        }
        catch (OperationCanceledException)
        {
            // A newer connect cancelled the wait: let it drive, this attempt is superseded.
        }

        if (IsSuperseded(operationSeq))
        {
            _logger.LogInformation($"Connect to server {server?.Id ?? -1} superseded by a newer connect or a user disconnect.");
            return;
        }

        // Reached when the wait ended with the tunnel still up, as when the same server is
        // requested again while connected.
        if (CurrentState == VpnState.Connected)
        {
            if (!IsConnectionBroken)
            {
                // The tunnel survived the wait without being broken: keep it.
                DisplayedVpnState = VpnState.Connected;
                return;
            }

            // The tunnel is still up but marked broken: tear it down, reconnect takes over.
            _logger.LogInformation($"Tunnel to server {CurrentServer?.Id ?? -1} is still up but marked broken; tearing it down, reconnect takes over.");
            Disconnect();
            return;
        }

        // The wait was cancelled without a newer operation, so the display is reset and nothing
        // starts.
        if (connectToken.IsCancellationRequested)
        {
            DisplayedVpnState = VpnState.Disconnected;
            return;
        }

        try
        {
            ServiceLocator.Logger.LogInformation($"Connecting to VPN. {server?.Id ?? -1}. Server: {server?.Name}. Protocol: {(VpnProtocol)protocol}. Obf: {obfuscations}");
            // Cancels the token that was handed to the previous attempt's client Connect call.
            _connectCts?.Cancel();
        }
        catch (Exception ex)
        {
            SetCurrentState(VpnState.Disconnected);
            DisplayedVpnState = VpnState.Disconnected;
            ServiceLocator.Logger.LogInformation("Error while cancelling reconnect: " + ex.Message);
        }

        _connectCts = new CancellationTokenSource();
        var token = _connectCts.Token;
        // Clears the app-disconnect mark, so from here on SetCurrentState may judge a drop of the
        // new session as a break.
        Interlocked.Exchange(ref _appDisconnectSeq, -1);

        try
        {
            SetCurrentState(VpnState.Connecting);
            DisplayedVpnState = VpnState.Connecting;

            if (server == null)
            {
                // With no server given, the servers service's current selection is used; if there
                // is none, the throw sends the attempt to the catch, which resets it to inactive.
                server = _serversService.GetCurrentServer() ?? throw new InvalidOperationException("Undefined server");
            }

            // Stored before the protocol work so the state handler can match client events to this
            // protocol.
            CurrentServer = server;
            CurrentProtocol = (VpnProtocol)protocol;

            // Bounded so a failed or stalled kill switch refresh cannot hang the connect.
            try
            {
                // WaitAsync only stops the waiting; after the timeout the refresh task keeps
                // running in the background.
                await Task.Run(ProviderLocator.KillSwitchProvider.RefreshAsync).WaitAsync(TimeSpan.FromSeconds(5));
            }
            catch (TimeoutException)
            {
                // The connect continues after a timeout; the checks below still catch a newer
                // operation.
                _logger.LogInformation("Kill switch refresh before connect took longer than 5 s; continuing the connect.");
            }

            // Those 5 s can elapse while a newer request owns the session.
            if (IsSuperseded(operationSeq) || token.IsCancellationRequested)
            {
                _logger.LogInformation($"Connect to server {server.Id} abandoned after the kill switch refresh.");
                return;
            }

            // Each case ends with a Connect call on the client, and Connected or Disconnected
            // arrives later through VpnClient_StateReceived.
            switch (CurrentProtocol)
            {
                // Chameleon is served by the OpenVPN client, with its config built by
                // PrepareOpenVPNConfig for that protocol.
                case VpnProtocol.OpenVPN or VpnProtocol.Chameleon:
                    // Leftover OpenVPN processes are killed before a new one starts.
                    OpenVpnProcessGuard.KillOrphans();
                    {
                        string? tapAdapterError = null;
                        var tapAdapterRestartRequired = false;
                        // The adapter check runs on the thread pool and reports both an error text
                        // and whether Windows must restart before the adapter works.
                        var tapAdapterReady = await Task.Run(() => OpenVpnProcessGuard.EnsureTapAdapter(
                            "beltetro.name VPN", out tapAdapterError, out tapAdapterRestartRequired));

                        if (IsSuperseded(operationSeq) || token.IsCancellationRequested)
                        {
                            _logger.LogInformation($"OpenVPN connect to server {server.Id} abandoned after the TAP adapter check.");
                            // break leaves the whole switch and skips the rest of the OpenVPN
                            // start.
                            break;
                        }

                        if (!tapAdapterReady)
                        {
                            _logger.LogError($"OpenVPN TAP adapter is not ready (restart required: {tapAdapterRestartRequired}): {tapAdapterError}");
                            SetCurrentState(VpnState.Disconnected);
                            DisplayedVpnState = InactiveDisplayedState;
                            // This failure is reported to the user; the L2TP/PPTP service-IP and
                            // XRay config failures below are only logged.
                            ReportConnectFailure(BuildTapAdapterFailureText(tapAdapterError, tapAdapterRestartRequired));
                        }
                        else
                        {
                            // Null means no proxy address override; a resolved IPv4 address is
                            // passed to the config builder.
                            var proxyAddress = await ResolveOpenVpnProxyAddressAsync(token);

                            if (IsSuperseded(operationSeq) || token.IsCancellationRequested)
                            {
                                _logger.LogInformation($"OpenVPN connect to server {server.Id} abandoned after the proxy host lookup.");
                                break;
                            }

                            // Routing and default split routes are cleared before the new config
                            // is built.
                            ProviderLocator.VpnBypassProvider.DisableRouting();
                            ProviderLocator.VpnBypassProvider.RemoveDefaultSplitRoutes();

                            var cfg = _configService.PrepareOpenVPNConfig((VpnProtocol)protocol, server, proxyAddress);
                            // Passes the endpoint that PrepareOpenVPNConfig recorded, so this call
                            // must come after it.
                            ProviderLocator.VpnBypassProvider.SetOpenVpnEndpoint(_configService.LastOpenVpnEndpoint);
                            // Connect is called on this thread and not awaited; its result comes
                            // back as state events.
                            _vpnClientManager.GetClient<OpenVpnConfig>(VpnManager.Abstracts.Entities.VpnProtocol.OpenVPN).Connect(cfg, token);

                            // Any earlier timeout is cancelled, so only this attempt's 30 s clock
                            // can fire.
                            _timeoutCts?.Cancel();
                            _timeoutCts = new CancellationTokenSource();
                            _ = StartConnectionTimeoutAsync(_timeoutCts.Token);
                        }
                    }
                    break;

                case VpnProtocol.WireGuard:
                    // The config is awaited, so a newer operation may have taken over by the time
                    // it returns.
                    var config = await _configService.PrepareWireGuardConfigAsync(server);

                    if (IsSuperseded(operationSeq) || token.IsCancellationRequested)
                    {
                        _logger.LogInformation($"WireGuard connect to server {server.Id} abandoned after the config download.");
                        break;
                    }

                    _logger.LogInformation($"WireGuard config prepared. PrivateIp={config.PrivateIp}");

                    // The peer endpoints from the config, plus the server's httpd service IP,
                    // bypass the tunnel.
                    var awgClient = (AmneziaWgClient)_vpnClientManager.GetClient<WireGuardConfig>(VpnManager.Abstracts.Entities.VpnProtocol.AmneziaWG);
                    // Case-insensitive set, so an endpoint that appears both in the file and in
                    // the services map is added once.
                    var peerEndpoints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var peerEndpoint in awgClient.ReadPeerEndpoints(config.ConfigFilePath))
                    {
                        peerEndpoints.Add(peerEndpoint);
                    }

                    // The httpd entry is optional; a missing or blank IP adds nothing.
                    if (server.Services?.TryGetValue("httpd", out var httpdService) == true &&
                        !string.IsNullOrWhiteSpace(httpdService?.Ip))
                    {
                        peerEndpoints.Add(httpdService.Ip);
                    }

                    // Bypass routes are added before the tunnel comes up.
                    ProviderLocator.VpnBypassProvider.AddVpnEndpointBypassRoutes(peerEndpoints);

                    // Free the persistent adapter before the WireGuard tunnel comes up.
                    {
                        string wgRemoveError = null;
                        // A failed removal is logged and the connect goes on.
                        var wgAdapterRemoved = await Task.Run(() => _persistentAdapter.RemoveOwnedAdapters("pre-WireGuard connect", ref wgRemoveError));

                        if (!wgAdapterRemoved)
                        {
                            _logger.LogError($"Persistent adapter was not removed before WireGuard ({wgRemoveError}); continuing the connect.");
                        }
                    }

                    if (IsSuperseded(operationSeq) || token.IsCancellationRequested)
                    {
                        _logger.LogInformation($"WireGuard connect to server {server.Id} abandoned after the adapter cleanup.");
                        break;
                    }

                    // Runs on the thread pool and is awaited, unlike the OpenVPN Connect call.
                    await Task.Run(() => awgClient.Connect(config, token));

                    _logger.LogInformation("AmneziaWG Connect() called. Waiting for state callback...");
                    _timeoutCts?.Cancel();
                    _timeoutCts = new CancellationTokenSource();
                    _ = StartConnectionTimeoutAsync(_timeoutCts.Token);
                    
                    break;

                case VpnProtocol.L2TP or VpnProtocol.PPTP:
                    var nativeProtocol = CurrentProtocol == VpnProtocol.L2TP
                        ? VpnManager.Abstracts.Entities.VpnProtocol.L2TP
                        : VpnManager.Abstracts.Entities.VpnProtocol.PPTP;
                    // A null client from the manager becomes an exception, which the catch turns
                    // into Disconnected.
                    var l2tpPptpClient = _vpnClientManager.GetClient<NativeVpnConfig>(nativeProtocol)
                        ?? throw new InvalidOperationException($"VPN client {nativeProtocol} is unavailable.");
                    var selectedCode = SettingsProvider.Instance.GetSetting<string>("SelectedCode");
                    var l2tpPptpPassword = SettingsProvider.Instance.GetSetting<string>("L2TpPptpPassword");

                    var vpnServiceIp = string.Empty;
                    // The services map is keyed by the protocol name, "L2TP" or "PPTP".
                    if (server.Services?.TryGetValue(CurrentProtocol?.ToString() ?? string.Empty, out var vpnService) == true)
                    {
                        vpnServiceIp = vpnService.Ip;
                    }

                    // A missing service IP ends the attempt with only a log entry.
                    if (string.IsNullOrWhiteSpace(vpnServiceIp))
                    {
                        _logger.LogError($"L2TP/PPTP service IP is missing for server {server?.Id}. Cannot connect.");
                        SetCurrentState(VpnState.Disconnected);
                        DisplayedVpnState = InactiveDisplayedState;
                        break;
                    }

                    var nativeConfig = new NativeVpnConfig(vpnServiceIp, nativeProtocol, selectedCode, l2tpPptpPassword, "<L2TP_PRESHARED_KEY>");

                    // A positive value is a Unix time in seconds before which no connect may start
                    // after a password change. Example: a stamp of 1000 with now at 995 gives a
                    // 5000 ms delay; a stamp already past gives none. Either way the stamp is then
                    // reset to 0, so the wait happens only once.
                    if (ProviderLocator.L2TpPptpProvider.DelayAfterChangingPasswordTimeStamp > 0)
                    {
                        var deltaTimeOfWaiting = ProviderLocator.L2TpPptpProvider.DelayAfterChangingPasswordTimeStamp - DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                        if (deltaTimeOfWaiting > 0)
                        {
                            // Not cancellable by the token; the check after it still catches a
                            // newer operation.
                            await Task.Delay((int)deltaTimeOfWaiting * 1000);
                        }

                        ProviderLocator.L2TpPptpProvider.DelayAfterChangingPasswordTimeStamp = 0;
                    }

                    if (IsSuperseded(operationSeq) || token.IsCancellationRequested)
                    {
                        _logger.LogInformation($"L2TP/PPTP connect to server {server.Id} abandoned after the password-change delay.");
                        break;
                    }

                    // No connection timeout is started for L2TP or PPTP; their state comes only
                    // from client events.
                    l2tpPptpClient.Connect(nativeConfig, token);
                    break;

                case VpnProtocol.XRay:
                    var xrayClient = _vpnClientManager.GetClient<XRayConfig>(VpnManager.Abstracts.Entities.VpnProtocol.XRay);

                    string? xrayAdapterError = null;
                    // The adapter is ensured on the thread pool before the XRay client starts.
                    var xrayAdapterReady = await Task.Run(() => _persistentAdapter.EnsureAdapter(ref xrayAdapterError));

                    if (IsSuperseded(operationSeq) || token.IsCancellationRequested)
                    {
                        _logger.LogInformation($"XRay connect to server {server.Id} abandoned after the adapter check.");
                        break;
                    }

                    if (!xrayAdapterReady)
                    {
                        _logger.LogError($"XRay persistent adapter is not ready: {xrayAdapterError}");
                        SetCurrentState(VpnState.Disconnected);
                        DisplayedVpnState = InactiveDisplayedState;
                        ReportConnectFailure(xrayAdapterError);
                        break;
                    }

                    // A null server id is passed as -1.
                    var xrayConfig = ProviderLocator.XrayProvider.PrepareXRayConfig(server.Id ?? -1, server.LanIp);
                    var xrayConfigPath = Path.Combine(Constants.AppDataVersionFolder, "xray_config.json");

                    // The returned string becomes ServerIp below. A null or empty value, or a
                    // missing xray_config.json, ends the attempt as Disconnected with only a log
                    // entry.
                    if (!File.Exists(xrayConfigPath) || string.IsNullOrEmpty(xrayConfig))
                    {
                        ServiceLocator.Logger.LogInformation("XRay config file not found.");
                        SetCurrentState(VpnState.Disconnected);
                        DisplayedVpnState = InactiveDisplayedState;
                        break;
                    }

                    var xrayProvider = ProviderLocator.XrayProvider;
                    var dnsForLeaf = ValidationHelper.GetEffectiveDnsServer(
                        SettingsProvider.Instance.GetSetting<string>("DnsServer"), "1.1.1.1");
                    var leafConfigPath = xrayProvider.PrepareLeafConfig(dnsForLeaf);
                    var xrayClientConfig = new XRayConfig
                    {
                        ConfigPath = xrayConfigPath,
                        LocalIp = xrayProvider.LocalIp,
                        LocalPort = xrayProvider.LocalPort,
                        ServerIp = xrayConfig,
                        ExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XRay", "ExternalBinaries", "xray.exe"),
                        LeafConfigPath = leafConfigPath,
                        TunGateway = xrayProvider.TunGateway,
                        WintunNetworkInterfaceName = xrayProvider.TunName
                    };

                    // Set before Connect so the first XRay Connected goes through the traffic
                    // check in SetCurrentState.
                    _isConnectingByXray = true;
                    // No 30 s connection timeout is started for XRay.
                    xrayClient.Connect(xrayClientConfig, token);
                    break;

                default:
                    // Thrown into the catch below, which resets the state like any other failed
                    // start.
                    throw new NotSupportedException($"Protocol {CurrentProtocol} is not supported");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError($"Failed to connect VPN: {ex}");

            // A failure of an abandoned attempt leaves the state alone, since the state now
            // belongs to the newer operation.
            if (IsSuperseded(operationSeq))
            {
                _logger.LogInformation($"Failed connect to server {server?.Id ?? -1} was superseded; its state is not applied.");
                return;
            }

            // During recovery CurrentServer is kept; otherwise it is cleared along with the failed
            // attempt.
            if (!IsConnectionBroken)
            {
                CurrentServer = null;
            }

            SetCurrentState(VpnState.Disconnected);
            DisplayedVpnState = InactiveDisplayedState;
        }
    }

    /// <summary>
    /// True once any connect, user disconnect or route-loss stop has moved the sequence past the
    /// captured value.
    /// </summary>
    private bool IsSuperseded(long operationSeq)
    {
        return operationSeq != Interlocked.Read(ref _operationSeq);
    }

    /// <summary>
    /// A superseding user disconnect is not a takeover: teardown still finishes in that case, while
    /// a newer connect is left alone.
    /// </summary>
    private bool IsTakenOverByNewerConnect(long operationSeq)
    {
        return IsSuperseded(operationSeq) && !_userDisconnectRequested;
    }

    /// <summary>
    /// Ends the server-switch window for this attempt only; a stale attempt, or no switch in
    /// progress, returns without touching the flag or the kill switch.
    /// </summary>
    private void EndServerChange(long operationSeq)
    {
        if (IsSuperseded(operationSeq) || !IsChangingServer)
        {
            return;
        }

        IsChangingServer = false;
        // The kill switch is refreshed only when a switch actually ends, after the flag is
        // cleared.
        ProviderLocator.KillSwitchProvider.Refresh();
    }

    /// <summary>
    /// Polls CurrentState every 100 ms until it is Disconnected. A cancelled token throws
    /// OperationCanceledException from the check or from the delay. Reaching the 30 s deadline only
    /// logs and returns, so callers must check the state themselves.
    /// </summary>
    public async Task WaitForDisconnectAsync(CancellationToken token)
    {
        var deadline = DateTimeOffset.UtcNow.AddSeconds(30);

        while (CurrentState != VpnState.Disconnected)
        {
            token.ThrowIfCancellationRequested();

            if (DateTimeOffset.UtcNow >= deadline)
            {
                _logger.LogError("WaitForDisconnectAsync: timed out waiting for DISCONNECTED state.");
                break;
            }

            await Task.Delay(100, token);
        }
    }
    /// <summary>
    /// Ends the Auto cycle, the pending connects and the session, and blocks late client events
    /// from bringing it back.
    /// </summary>
    public void DisconnectByUser()
    {
        // Flags first: a state event arriving in the same instant must already see the user's
        // intent, and the op seq bump keeps an in-flight connect from resurrecting the session.
        _userDisconnectRequested = true;
        Interlocked.Increment(ref _operationSeq);

        EndSessionAsUserDisconnect("Disconnect requested by the user");
    }

    /// <summary>
    /// Common end of a session that no reconnect should follow, used by the user disconnect and by
    /// the route-loss stop. Clearing the broken and switch flags first makes the Disconnect below
    /// show Disconnecting. Because the user flag is set, the drop that follows is not judged a
    /// break.
    /// </summary>
    private void EndSessionAsUserDisconnect(string description)
    {
        IsConnectionBroken = false;
        IsChangingServer = false;

        _logger.LogInformation($"{description}. State={CurrentState}, displayed={DisplayedVpnState}.");

        try
        {
            // Each cancel is guarded so that a failure still lets the Disconnect below run.
            ServiceLocator.AutoProtocolConnectService.Cancel();
        }
        catch (Exception ex)
        {
            _logger.LogError("Error while cancelling the Auto cycle: " + ex.Message);
        }

        try
        {
            _reconnectCts?.Cancel();
        }
        catch (Exception ex)
        {
            _logger.LogError("Error while cancelling a pending connect: " + ex.Message);
        }

        // The reconnect provider's next check time is reset.
        ProviderLocator.ReconnectProvider.ResetNextCheckingTime();

        Disconnect();

        // Refreshed after Disconnect has queued the client stop.
        ProviderLocator.KillSwitchProvider.Refresh();
    }

    /// <summary>
    /// Stops the session without judging intent. For an inactive session it only fixes the display.
    /// For an active one it marks the drop as app-initiated and maps the protocol to its client
    /// key. If the client is already down it records Disconnected at once; otherwise it queues
    /// client.Disconnect on the thread pool, so Disconnected arrives later through the client
    /// event. CurrentState may still be active when this returns.
    /// </summary>
    public void Disconnect()
    {
        // Stops a pending 30 s timeout so it cannot disconnect the next attempt.
        _timeoutCts?.Cancel();

        // A late watchdog or XRay check callback must not bounce the displayed state back up.
        CancelSessionChecks();

        try
        {
            if (!CurrentState.IsActive())
            {
                DisplayedVpnState = InactiveDisplayedState;
                return;
            }

            // Marks the current operation as app-disconnected; until a new operation bumps the
            // sequence, SetCurrentState does not treat the coming drop as a break.
            Interlocked.Exchange(ref _appDisconnectSeq, Interlocked.Read(ref _operationSeq));
            // A broken session or a server change is already heading to the next connect.
            DisplayedVpnState = IsConnectionBroken || IsChangingServer ? VpnState.Connecting : VpnState.Disconnecting;
            ServiceLocator.Logger.LogInformation($"Disconnecting from VPN. {CurrentServer?.Id ?? -1}");

            // With no protocol recorded, nothing is stopped beyond setting the display above.
            if (CurrentProtocol is VpnProtocol protocolToStop)
            {
                // Chameleon shares the OpenVPN client and WireGuard is served by the AmneziaWG
                // client; any other value maps to the WireGuard key.
                var vpnProtocol = protocolToStop switch
                {
                    VpnProtocol.OpenVPN or VpnProtocol.Chameleon => VpnManager.Abstracts.Entities.VpnProtocol.OpenVPN,
                    VpnProtocol.WireGuard => VpnManager.Abstracts.Entities.VpnProtocol.AmneziaWG,
                    VpnProtocol.L2TP => VpnManager.Abstracts.Entities.VpnProtocol.L2TP,
                    VpnProtocol.PPTP => VpnManager.Abstracts.Entities.VpnProtocol.PPTP,
                    VpnProtocol.XRay => VpnManager.Abstracts.Entities.VpnProtocol.XRay,
                    _ => VpnManager.Abstracts.Entities.VpnProtocol.WireGuard
                };

                var client = _vpnClientManager.GetClient(vpnProtocol);
                if (client != null)
                {
                    // A client that is already down only needs the state to follow it.
                    if (client.State is VpnState.Disconnected or VpnState.Disconnecting)
                    {
                        // A client that is already down sends no further stop event, so the state
                        // is set here.
                        SetCurrentState(VpnState.Disconnected);
                    }
                    else
                    {
                        // Fire and forget: Disconnect returns before the client finishes stopping.
                        _ = Task.Run(() => client.Disconnect());
                    }
                }

                if (_isConnectingByXray)
                {
                    // Cleared so a later XRay Connected starts the traffic check only after a new
                    // XRay connect sets the flag again.
                    _isConnectingByXray = false;
                }

                ServiceLocator.Logger.LogInformation($"Disconnected VPN. {CurrentServer?.Id ?? -1}");

                // Captured now, so the queued cancel only reaches the start attempt being torn down.
                var connectCtsToCancel = _connectCts;
                // Queued on the thread pool; the captured source makes sure only this attempt's
                // token is cancelled.
                _ = Task.Run(() =>
                {
                    CancelVpnConnection(connectCtsToCancel);
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Error while disconnecting: " + ex.Message);
        }
    }

    /// <summary>
    /// Stops the session, turns off native logging for the AmneziaWG client only, and disposes the
    /// persistent adapter.
    /// </summary>
    public void Dispose()
    {
        Disconnect();
        _vpnClientManager.GetClient(VpnManager.Abstracts.Entities.VpnProtocol.AmneziaWG).DisableNativeLogging();
        _persistentAdapter.Dispose();
    }

    /// <summary>
    /// Builds the user text for a TAP failure. When a restart is needed, it returns a fixed
    /// resource text. Otherwise the resource template receives the error as {0}; with no template,
    /// or one that string.Format rejects, the bare error is returned. A null error is replaced by a
    /// default text first.
    /// </summary>
    private static string BuildTapAdapterFailureText(string? error, bool restartRequired)
    {
        if (restartRequired)
        {
            return Application.Current?.TryFindResource("TapAdapterRestartRequiredString")?.ToString()
                ?? "The OpenVPN network adapter will start working after Windows restarts. Restart your computer (choose Restart, not Shut down), or choose WireGuard or XRay under Connection type to connect now.";
        }

        var detail = error ?? "The TAP-Windows network adapter required by OpenVPN is missing. Reinstall the application.";
        var template = Application.Current?.TryFindResource("TapAdapterNotReadyString")?.ToString();
        if (string.IsNullOrEmpty(template))
        {
            return detail;
        }

        try
        {
            return string.Format(template, detail);
        }
        catch (FormatException)
        {
            return detail;
        }
    }

    /// <summary>
    /// Sends an error status with a localized title and the given text, or a default text when the
    /// text is null.
    /// </summary>
    private void ReportConnectFailure(string? error)
    {
        var titleKey = Application.Current?.TryFindResource("VpnConnectionFailedTitleString")?.ToString()
            ?? "Connection Failed";

        WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Error, ProgressStatusType.None,
            [titleKey, error ?? "The VPN network adapter could not be prepared."]));
    }

    /// <summary>
    /// Returns an IPv4 address for the OpenVPN proxy host. It returns null when the proxy is off,
    /// when the host is blank or already an IP address, or when no IPv4 address is found, so an
    /// IPv6-only host counts as unresolved.
    /// </summary>
    private async Task<string?> ResolveOpenVpnProxyAddressAsync(CancellationToken token)
    {
        if (!SettingsProvider.Instance.GetSetting<bool>("ProxyForOVpnEnabled"))
        {
            return null;
        }

        var proxyHost = SettingsProvider.Instance.GetSetting<string>("ProxyHost")?.Trim();
        if (string.IsNullOrWhiteSpace(proxyHost) || System.Net.IPAddress.TryParse(proxyHost, out _))
        {
            return null;
        }

        var addresses = await AppDnsResolver.ResolveAsync(proxyHost, token);
        // Only the first IPv4 address found is used.
        var ipv4 = addresses.FirstOrDefault(address => address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);

        if (ipv4 is null)
        {
            _logger.LogError($"OpenVPN proxy host '{proxyHost}' could not be resolved to an IPv4 address; passing the hostname to openvpn.");
            return null;
        }

        return ipv4.ToString();
    }

    private void OnOpenVpnClientError(object? sender, OpenVpnClientErrorEventArgs e)
    {
        _logger.LogError($"OpenVPN client error {e.Error}: {e.Message}");
    }

    /// <summary>
    /// Handles state changes reported by the registered clients for the current protocol.
    /// </summary>
    private void VpnClient_StateReceived(object? protocolObj, VpnState state)
    {
        _logger.LogInformation($"VpnClient_StateReceived: protocol={protocolObj}, state={state}");

        // Clients report their registration key as the sender; any other sender is ignored.
        if (protocolObj is not VpnManager.Abstracts.Entities.VpnProtocol senderProtocol)
            return;

        // Events that arrive before a connect has set CurrentProtocol are dropped.
        if (CurrentProtocol is not { } activeProtocol)
            return;

        // Events from a client of another protocol, such as one still stopping after a protocol
        // change, are dropped.
        var isCurrentProtocol = senderProtocol switch
        {
            VpnManager.Abstracts.Entities.VpnProtocol.OpenVPN => activeProtocol is VpnProtocol.OpenVPN or VpnProtocol.Chameleon,
            VpnManager.Abstracts.Entities.VpnProtocol.AmneziaWG => activeProtocol == VpnProtocol.WireGuard,
            VpnManager.Abstracts.Entities.VpnProtocol.L2TP => activeProtocol == VpnProtocol.L2TP,
            VpnManager.Abstracts.Entities.VpnProtocol.PPTP => activeProtocol == VpnProtocol.PPTP,
            VpnManager.Abstracts.Entities.VpnProtocol.XRay => activeProtocol == VpnProtocol.XRay,
            _ => false
        };

        if (!isCurrentProtocol)
            return;

        // A late echo after the user's disconnect must not resurrect the session.
        if (_userDisconnectRequested && state is VpnState.Connected or VpnState.Connecting)
        {
            // Connecting is simply dropped; a late Connected also has its client stopped in the
            // background so the tunnel does not stay up unseen.
            if (state == VpnState.Connected)
            {
                var lateClient = _vpnClientManager.GetClient(senderProtocol);
                if (lateClient != null)
                {
                    _logger.LogInformation($"Late CONNECTED from {senderProtocol} after a user disconnect; tearing it down.");
                    _ = Task.Run(() => lateClient.Disconnect());
                }
            }

            return;
        }

        // Every accepted event goes to SetCurrentState, including a repeat of the current state,
        // which still cancels the timeout there.
        SetCurrentState(state);

        if (state == VpnState.Connected)
        {
            var cl = _vpnClientManager.GetClient(senderProtocol);
            if (cl is not null)
            {
                // The stats interval is applied again on every Connected.
                cl.BytesStatsInterval = BytesStatsInterval;
            }
        }
    }

    private void VpnClient_BytesReceived(object? sender, BytesResponseEventArgs args)
    {
        BytesReceived?.Invoke(this, args);
    }

    /// <summary>
    /// Central state change, and the order matters. The timeout is cancelled even for a repeated
    /// state, and repeats then return early. For a real change the session checks are cancelled,
    /// DNS is applied or restored, the break rule is judged against the previous state, the display
    /// is chosen, the watchdog may start, and listeners are notified last.
    /// </summary>
    private void SetCurrentState(VpnState state)
    {
        ServiceLocator.Logger.LogInformation($"Change VPN state to {state}");

        // Connected and Disconnected both end a start, so the 30 s timeout stops even when the
        // state is unchanged.
        if (state is VpnState.Disconnected or VpnState.Connected)
        {
            _timeoutCts?.Cancel();
        }

        if (CurrentState == state)
        {
            return;
        }

        // The previous state is read before CurrentState changes and is stored only after the
        // break check.
        var previousState = _lastVpnState;
        CurrentState = state;

        // Any watchdog or XRay check belongs to the state that was just left.
        CancelSessionChecks();

        if (state == VpnState.Connected)
        {
            var effectiveDns = ValidationHelper.GetEffectiveDnsServer(
                SettingsProvider.Instance.GetSetting<string>("DnsServer"),
                "1.1.1.1");
            // Not awaited; the DNS change runs in the background and reports to the log.
            _windowsDnsManager.ApplyAsync(CurrentProtocol, effectiveDns, _logger.LogInformation);
        }
        else if (state == VpnState.Disconnected)
        {
            _windowsDnsManager.RestoreAsync(_logger.LogInformation);
        }

        // The flags are passed in so that the rule itself stays a pure function.
        var isBroken = IsConnectionBrokenTransition(previousState, state, CurrentProtocol,
            _userDisconnectRequested, IsChangingServer, IsAppDisconnectPending, ServiceLocator.AutoProtocolConnectService.IsAutoConnecting);

        _lastVpnState = state;

        if (isBroken)
        {
            IsConnectionBroken = true;
            // During a break the display stays on Connecting instead of following the client to
            // Disconnected.
            DisplayedVpnState = VpnState.Connecting;

            // Per IsConnectionBrokenTransition, only OpenVPN and Chameleon can break into
            // Connecting. That session's sequence is saved so that RestartOpenVpnSession may act
            // on it.
            if (state == VpnState.Connecting)
            {
                // CONNECTED -> CONNECTING: this session may be restarted by the route-loss recovery.
                Interlocked.Exchange(ref _openVpnSoftReconnectSeq, Interlocked.Read(ref _operationSeq));
            }

            _logger.LogInformation($"VPN tunnel broke unexpectedly ({previousState} -> {state}, {CurrentProtocol}); recovery started.");
        }
        else if (state == VpnState.Connected && IsConnectionBroken && IsAppDisconnectPending)
        {
            // The display is left alone; Disconnect is already tearing this tunnel down for the
            // reconnect.
            _logger.LogInformation($"Late CONNECTED from {CurrentProtocol} during a teardown for reconnect; the session stays broken.");
        }
        else if (!IsChangingServer && _isConnectingByXray && CurrentProtocol == VpnProtocol.XRay && state == VpnState.Connected)
        {
            // The display is not set to Connected here; VerifyXrayConnectionAsync does that once
            // traffic passes.
            StartXrayVerification();
        }
        else if (!IsConnectionBroken || state == VpnState.Connected)
        {
            // Reached when the session is not broken, or is broken and now Connected. A broken
            // session that is Connecting or Disconnected skips every branch and keeps its
            // Connecting display.
            if (state == VpnState.Connected && IsConnectionBroken)
            {
                IsConnectionBroken = false;
                _logger.LogInformation($"VPN tunnel recovered ({CurrentProtocol}, server {CurrentServer?.Id ?? -1}).");
            }

            // The display follows the state, except that a switch shows Connecting over
            // Disconnected or Disconnecting.
            DisplayedVpnState = IsChangingServer && state is VpnState.Disconnected or VpnState.Disconnecting
                ? VpnState.Connecting
                : state;
        }

        if (state == VpnState.Connecting && IsConnectionBroken)
        {
            // Each Connecting during recovery restarts the 90 s watchdog, replacing any one
            // already running.
            StartRecoveryWatchdog();
        }

        if (AppHttpClientFactory.IsPoolGenerationBoundary(state))
        {
            AppHttpClientFactory.StartNewPoolGeneration($"VPN state {state}");
        }

        // Listeners hear every real change, including changes the display hides.
        StateReceived?.Invoke(this, state);
        WeakReferenceMessenger.Default.Send(new VpnStateChangedMessage(state, CurrentProtocol));      
    }

    /// <summary>
    /// Judges whether a state change is an unexpected break. Example: Connected to Disconnected
    /// with no flags set is a break for any protocol, and Connected to Connecting is a break only
    /// for OpenVPN or Chameleon. Connecting to Disconnected is never a break, so a failed first
    /// start stays a plain failure.
    /// </summary>
    internal static bool IsConnectionBrokenTransition(
        VpnState previousState, VpnState state, VpnProtocol? protocol, bool isUserDisconnect, bool isChangingServer, bool isAppDisconnect, bool isAutoConnecting)
    {
        // A user-initiated, server-switch, app-initiated or Auto cycle loss is never an unexpected break.
        if (isUserDisconnect || isChangingServer || isAppDisconnect || isAutoConnecting)
        {
            return false;
        }

        if (previousState != VpnState.Connected)
        {
            return false;
        }

        return state is VpnState.Disconnected or VpnState.Disconnecting
               || (protocol is VpnProtocol.OpenVPN or VpnProtocol.Chameleon && state == VpnState.Connecting);
    }

    /// <summary>
    /// Stuck-recovery rule, pure for tests: the watchdog timeout applies to a broken session that is
    /// still connecting, neither user-initiated nor mid-switch.
    /// </summary>
    internal static bool ShouldTearDownStuckRecovery(bool isConnectionBroken, VpnState state, TimeSpan connectingFor, bool isUserDisconnect, bool isChangingServer)
    {
        // Example: broken, Connecting, 95 s elapsed and neither the user nor the switch flag set
        // gives true; 60 s elapsed, or state Disconnected, gives false.
        return isConnectionBroken
               && !isUserDisconnect
               && !isChangingServer
               && state == VpnState.Connecting
               && connectingFor >= RecoveryWatchdogTimeout;
    }

    /// <summary>
    /// Each source is swapped to null before it is cancelled, so a second call finds nothing left
    /// to cancel.
    /// </summary>
    private void CancelSessionChecks()
    {
        Interlocked.Exchange(ref _recoveryWatchdogCts, null)?.Cancel();
        Interlocked.Exchange(ref _xrayVerificationCts, null)?.Cancel();
    }

    /// <summary>
    /// Cancels and replaces any running watchdog, then captures the operation sequence and the
    /// start time for the check after the delay.
    /// </summary>
    private void StartRecoveryWatchdog()
    {
        var cts = new CancellationTokenSource();
        Interlocked.Exchange(ref _recoveryWatchdogCts, cts)?.Cancel();

        var operationSeq = Interlocked.Read(ref _operationSeq);
        _ = RunRecoveryWatchdogAsync(operationSeq, System.Diagnostics.Stopwatch.GetTimestamp(), cts.Token);
    }

    /// <summary>
    /// Waits the full timeout, then tears the session down only if this watchdog was not cancelled,
    /// no newer operation exists, and the stuck-recovery rule still holds for the measured time.
    /// Exceptions are logged, since nothing awaits this task.
    /// </summary>
    private async Task RunRecoveryWatchdogAsync(long operationSeq, long startedAt, CancellationToken token)
    {
        try
        {
            await Task.Delay(RecoveryWatchdogTimeout, token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        try
        {
            // Elapsed time is measured from the captured timestamp rather than assumed to equal
            // the delay.
            var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(startedAt);

            if (token.IsCancellationRequested || IsSuperseded(operationSeq))
            {
                return;
            }

            // The watchdog never tears a session down for a user disconnect or an app-initiated change.
            if (!ShouldTearDownStuckRecovery(IsConnectionBroken, CurrentState, elapsed, _userDisconnectRequested, IsChangingServer))
            {
                return;
            }

            _logger.LogError($"Recovery watchdog: {CurrentProtocol} stayed in CONNECTING for {elapsed.TotalSeconds:0} s " +
                             $"after the tunnel broke (server {CurrentServer?.Id ?? -1}); tearing the session down so reconnect takes over.");

            // Zero grace: OpenVPN processes are killed without waiting for the client to exit.
            TearDownSessionForReconnect(operationSeq, gracefulExitWait: TimeSpan.Zero);
        }
        catch (Exception ex)
        {
            _logger.LogError("Recovery watchdog failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Tears one broken session down so the reconnect logic builds a fresh tunnel. For OpenVPN it
    /// waits up to gracefulExitWait for the client to exit on its own, kills leftover processes and
    /// removes the default split routes. Every step only runs while the captured operation is still
    /// current, so a newer connect that arrived during the wait is never clobbered.
    /// </summary>
    private void TearDownSessionForReconnect(long operationSeq, TimeSpan gracefulExitWait)
    {
        if (IsTakenOverByNewerConnect(operationSeq))
        {
            _logger.LogInformation("Session teardown skipped: a newer connect owns the session.");
            return;
        }

        var protocolToStop = CurrentProtocol;

        // Disconnect runs first; for OpenVPN the loop below waits for its queued client stop to
        // report Disconnected.
        Disconnect();

        var supervisedOpenVpn = protocolToStop is VpnProtocol.OpenVPN or VpnProtocol.Chameleon;
        if (supervisedOpenVpn)
        {
            // Wait briefly for a graceful exit before the guard kill forces the cleanup.
            var waitStarted = System.Diagnostics.Stopwatch.GetTimestamp();
            // Blocks the calling thread in 100 ms steps: at most about 40 polls with the 4 s
            // restart grace, and none with zero grace.
            while (CurrentState != VpnState.Disconnected
                   && !IsTakenOverByNewerConnect(operationSeq)
                   && System.Diagnostics.Stopwatch.GetElapsedTime(waitStarted) < gracefulExitWait)
            {
                Thread.Sleep(100);
            }

            // A newer connect took over and the old client is down; killing processes now would
            // reach the new session's openvpn.exe.
            if (IsTakenOverByNewerConnect(operationSeq) && IsOpenVpnClientStopped())
            {
                _logger.LogInformation("Session teardown left openvpn.exe, the default split routes and the state to a newer connect.");
                return;
            }

            OpenVpnProcessGuard.KillOrphans();

            if (IsTakenOverByNewerConnect(operationSeq))
            {
                _logger.LogInformation("Session teardown left the default split routes and the state to a newer connect.");
                return;
            }

            ProviderLocator.VpnBypassProvider.RemoveDefaultSplitRoutes();
        }

        if (IsTakenOverByNewerConnect(operationSeq))
        {
            _logger.LogInformation("Session teardown left the state to a newer connect.");
            return;
        }

        // Forced to Disconnected in case the client never reported it, so the session ends here
        // either way.
        SetCurrentState(VpnState.Disconnected);
        DisplayedVpnState = InactiveDisplayedState;
    }

    /// <summary>
    /// A missing client counts as stopped.
    /// </summary>
    private bool IsOpenVpnClientStopped()
    {
        return _vpnClientManager.GetClient(VpnManager.Abstracts.Entities.VpnProtocol.OpenVPN)?.State
               is null or VpnState.Disconnected;
    }

    /// <summary>
    /// OpenVPN restart gate, pure for tests: our owned live session - CONNECTED, or broken and still
    /// connecting behind the route-loss soft reconnect - with no user or switch intent and
    /// no Auto cycle.
    /// </summary>
    internal static bool CanRestartOpenVpnSession(
        VpnProtocol? protocol, VpnState state, bool isConnectionBroken, bool isSoftReconnect, bool isUserDisconnect, bool isChangingServer, bool isAppDisconnect, bool isAutoConnecting)
    {
        if (protocol is not (VpnProtocol.OpenVPN or VpnProtocol.Chameleon))
        {
            return false;
        }

        // Example: OpenVPN in Connected passes this check; OpenVPN in Connecting passes only while
        // broken and with the soft-reconnect mark set; Disconnected never passes.
        if (!(state == VpnState.Connected || (state == VpnState.Connecting && isConnectionBroken && isSoftReconnect)))
        {
            return false;
        }

        return !isUserDisconnect && !isChangingServer && !isAppDisconnect && !isAutoConnecting;
    }

    /// <summary>
    /// Live gate: the caller's sequence must be current, and for a Connecting session the
    /// soft-reconnect mark must equal that same sequence.
    /// </summary>
    private bool CanRestartCurrentOpenVpnSession(long operationSeq)
    {
        return !IsSuperseded(operationSeq)
               && CanRestartOpenVpnSession(CurrentProtocol, CurrentState, IsConnectionBroken,
                   Interlocked.Read(ref _openVpnSoftReconnectSeq) == operationSeq,
                   _userDisconnectRequested, IsChangingServer, IsAppDisconnectPending, ServiceLocator.AutoProtocolConnectService.IsAutoConnecting);
    }

    /// <summary>
    /// Restarts one broken OpenVPN session onto a fresh connect: marks it broken, refreshes the
    /// kill switch, resets the reconnect backoff and tears the session down so reconnect takes over.
    /// It blocks briefly (graceful exit wait plus kill).
    /// </summary>
    public bool RestartOpenVpnSession(long operationSeq, string reason)
    {
        if (!CanRestartCurrentOpenVpnSession(operationSeq))
        {
            return false;
        }

        // Switching 0 to 1 acts as a try-lock shared with StopOpenVpnSessionForRouteLoss; a second
        // caller returns false at once instead of waiting.
        if (Interlocked.CompareExchange(ref _openVpnRestartInProgress, 1, 0) != 0)
        {
            _logger.LogInformation($"OpenVPN session restart or stop already in progress; request ignored ({reason}).");
            return false;
        }

        var restarted = false;
        var replacedAppDisconnectSeq = (long?)null;
        try
        {
            // The session can change before the restart starts: commit only while it is still current.
            if (!CanRestartCurrentOpenVpnSession(operationSeq))
            {
                _logger.LogInformation($"OpenVPN session restart dropped: the session changed before it started ({reason}).");
                return false;
            }

            // Saved so that a dropped restart can put the broken flag back as it was.
            var wasBroken = IsConnectionBroken;

            // Marks the coming drop as app-initiated so SetCurrentState does not judge it a new
            // break; the old value is kept for a possible restore.
            replacedAppDisconnectSeq = Interlocked.Exchange(ref _appDisconnectSeq, operationSeq);
            IsConnectionBroken = true;
            // Full fence so that the writes above are ordered before the sequence is read again.
            Interlocked.MemoryBarrier();

            if (IsSuperseded(operationSeq))
            {
                // Both marks are undone when a newer operation arrived between the gate and the
                // writes.
                RevertOpenVpnRestartBrokenMark(wasBroken);
                RestoreAppDisconnectMark(operationSeq, replacedAppDisconnectSeq);
                _logger.LogInformation($"OpenVPN session restart dropped: the session changed before it started ({reason}).");
                return false;
            }

            _logger.LogInformation($"OpenVPN session restart: {reason} (state {CurrentState}, server {CurrentServer?.Id ?? -1}); tearing the session down so reconnect takes over.");

            // Each step is wrapped so that one failing step does not stop the rest.
            RunOpenVpnRestartStep("kill switch refresh", () => ProviderLocator.KillSwitchProvider.Refresh()); 

            RunOpenVpnRestartStep("Connecting display", () => DisplayedVpnState = VpnState.Connecting);
            RunOpenVpnRestartStep("reconnect backoff reset", () => ProviderLocator.ReconnectProvider.ResetNextCheckingTime());

            if (IsSuperseded(operationSeq))
            {
                RevertOpenVpnRestartBrokenMark(wasBroken);
                RestoreAppDisconnectMark(operationSeq, replacedAppDisconnectSeq);
                // Refreshed again because the earlier refresh ran while the session was marked
                // broken.
                RunOpenVpnRestartStep("kill switch refresh", () => ProviderLocator.KillSwitchProvider.Refresh()); 
                _logger.LogInformation($"OpenVPN session restart dropped before the teardown: the session changed ({reason}).");
                return false;
            }

            // Set before the teardown, so an exception inside it still reports the restart as done
            // and leaves the marks in place.
            restarted = true;
            TearDownSessionForReconnect(operationSeq, OpenVpnRestartGracefulExitWait);
        }
        catch (Exception ex)
        {
            _logger.LogError("OpenVPN session restart failed: " + ex.Message);
            if (!restarted)
            {
                // The app-disconnect mark is restored on error only if the teardown had not
                // started.
                RestoreAppDisconnectMark(operationSeq, replacedAppDisconnectSeq);
            }
        }
        finally
        {
            // Released on every path, including the early returns inside the try.
            Interlocked.Exchange(ref _openVpnRestartInProgress, 0);
        }

        return restarted;
    }

    /// <summary>
    /// Keeps the broken flag only if it was set before the restart and the user has not
    /// disconnected since.
    /// </summary>
    private void RevertOpenVpnRestartBrokenMark(bool wasBroken)
    {
        if (_userDisconnectRequested || !wasBroken)
        {
            IsConnectionBroken = false;
        }
    }

    /// <summary>
    /// Puts the old mark back only while the mark still holds this operation's value, so a newer
    /// Disconnect's mark stays. Null means the mark was never replaced.
    /// </summary>
    private void RestoreAppDisconnectMark(long operationSeq, long? replacedAppDisconnectSeq)
    {
        if (replacedAppDisconnectSeq is { } previous)
        {
            Interlocked.CompareExchange(ref _appDisconnectSeq, previous, operationSeq);
        }
    }

    private void RunOpenVpnRestartStep(string step, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            _logger.LogError($"OpenVPN session restart: {step} failed; continuing: {ex.Message}");
        }
    }

    /// <summary>
    /// Stops our OpenVPN session for good when Windows keeps removing its routes. Counted as a
    /// user disconnect: no automatic reconnect follows, the kill switch is refreshed, and the user
    /// is told to switch to another protocol.
    /// </summary>
    public bool StopOpenVpnSessionForRouteLoss(long operationSeq)
    {
        // Same gate and try-lock as RestartOpenVpnSession, checked once before and once after
        // taking the lock.
        if (!CanRestartCurrentOpenVpnSession(operationSeq))
        {
            return false;
        }

        if (Interlocked.CompareExchange(ref _openVpnRestartInProgress, 1, 0) != 0)
        {
            _logger.LogInformation("OpenVPN session restart or stop already in progress; route-loss stop request ignored.");
            return false;
        }

        var stopped = false;
        try
        {
            if (!CanRestartCurrentOpenVpnSession(operationSeq))
            {
                _logger.LogInformation("OpenVPN route-loss stop dropped: the session changed before it started.");
                return false;
            }

            // Reserve the operation before touching stop flags: a concurrent connect must either
            // win first or find this session still current.
            if (Interlocked.CompareExchange(ref _operationSeq, operationSeq + 1, operationSeq) != operationSeq)
            {
                _logger.LogInformation("OpenVPN route-loss stop dropped: a newer connect or a user disconnect owns the session.");
                return false;
            }

            // After the bump, every task that captured operationSeq sees itself superseded; the
            // user flag makes the teardown and any late events treat this as a user disconnect.
            _userDisconnectRequested = true;
            // Counts as stopped once the sequence is taken, even if the teardown below throws.
            stopped = true;

            try
            {
                EndSessionAsUserDisconnect("OpenVPN session stopped: Windows keeps removing its routes, traffic would bypass the VPN");
            }
            finally
            {
                // Sent from the finally so the user is told even when the teardown throws.
                var reason = Application.Current?.TryFindResource("OpenVpnRoutesLostString")?.ToString()
                    ?? "The VPN was turned off: Windows keeps removing the OpenVPN routes, so traffic would bypass the VPN. Select WireGuard or XRay in VPN settings.";

                ReportConnectFailure(reason);
            }       
        }
        catch (Exception ex)
        {
            _logger.LogError("OpenVPN route-loss stop failed: " + ex.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _openVpnRestartInProgress, 0);
        }

        return stopped;
    }

    /// <summary>
    /// Starts the traffic check for a fresh XRay Connected; it cancels any earlier check and
    /// captures the sequence so that a stale result can be recognised.
    /// </summary>
    private void StartXrayVerification()
    {
        var cts = new CancellationTokenSource();
        Interlocked.Exchange(ref _xrayVerificationCts, cts)?.Cancel();

        var operationSeq = Interlocked.Read(ref _operationSeq);
        // An empty string when there is no current server or it has no LAN IP.
        var lanIp = CurrentServer?.LanIp ?? string.Empty;

        // Off the VPN state callback.
        _ = Task.Run(() => VerifyXrayConnectionAsync(lanIp, operationSeq, cts.Token));
    }

    /// <summary>
    /// Checks that traffic passes through XRay, using a result only if the token, sequence, state
    /// and protocol are all unchanged. On failure it disconnects and tells the user unless recovery
    /// or Auto is running. On success the display finally shows Connected and any recovery is
    /// closed.
    /// </summary>
    private async Task VerifyXrayConnectionAsync(string lanIp, long operationSeq, CancellationToken token)
    {
        try
        {
            bool pass;
            try
            {
                pass = await ProviderLocator.XrayProvider.CheckXrayConnectionAsync(lanIp, token);
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("XRay connection check cancelled: the session changed before it finished.");
                return;
            }

            if (token.IsCancellationRequested || IsSuperseded(operationSeq) ||
                CurrentState != VpnState.Connected || CurrentProtocol != VpnProtocol.XRay)
            {
                _logger.LogInformation($"Stale XRay connection check result ({pass}) ignored.");
                return;
            }

            if (!pass)
            {
                _logger.LogError($"XRay connection check failed for server {CurrentServer?.Id ?? -1}; disconnecting.");

                // Read before Disconnect so the decision reflects the session at the moment the
                // check failed.
                var notify = !ShouldSuppressConnectErrors;
                // A broken session keeps its Connecting display through this teardown; otherwise
                // the display moves to Disconnecting and then Disconnected.
                Disconnect();

                if (notify)
                {
                    var messageKey = Application.Current?.TryFindResource("XrayConnectionCheckFailedString")?.ToString()
                        ?? "Connected to the XRay server, but no traffic passes through it. Try another server, or select WireGuard or OpenVPN under Connection type in VPN settings.";

                    ReportConnectFailure(messageKey);
                }
                else
                {
                    _logger.LogInformation("XRay check failure not reported: recovery or Auto retries the connection.");
                }
                return;
            }

            var wasBroken = IsConnectionBroken;
            IsConnectionBroken = false;
            DisplayedVpnState = VpnState.Connected;

            if (wasBroken)
            {
                _logger.LogInformation($"VPN tunnel recovered (XRay verified, server {CurrentServer?.Id ?? -1}).");
                // The kill switch is refreshed only when this check closes a recovery.
                ProviderLocator.KillSwitchProvider.Refresh();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("XRay connection check failed with an error: " + ex.Message);
        }
    }

    /// <summary>
    /// Each selection message starts a full ConnectAsync on the thread pool; the operation sequence
    /// settles overlapping ones.
    /// </summary>
    private void OnSelectedServerChanged(object recipient, SelectedServerChangedMessage message)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await ConnectAsync(message.Server);
            }
            catch (Exception ex)
            {
                _logger.LogError("Connect after server selection failed: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// An async void message handler. It restores the last session when the registry says one was
    /// connected, and otherwise applies the Autoconnect setting. A registry id of -1 means no
    /// server.
    /// </summary>
    private async void OnServersLoaded(object recipient, ServersLoadedMessage message)
    {
        // Guard against multiple notifications - only process once
        if (_isServersLoaded) return;

        _isServersLoaded = true;
        
        // Check registry for last connection state
        var registryConnectionStateService = ServiceLocator.RegistryConnectionStateService;
        var (wasConnected, registryServerId) = registryConnectionStateService.GetLastConnectionState();

        if (wasConnected && registryServerId != -1)
        {
            _logger.LogInformation($"Found last connection state in registry. Attempting to reconnect to server ID: {registryServerId}");

            // An id of -2 selects the current optimal server instead of a server looked up by id.
            var isOptimalServer = registryServerId == -2;
            // Find the last connected server in the current server list
            var lastServer = isOptimalServer
                ? _serversService.GetCurrentOptimalServer()
                : _serversService.ServersSource
                    .SelectMany(sc => sc.Servers)
                    .FirstOrDefault(s => s.Id == registryServerId);

            if (lastServer != null)
            {
                // The second argument marks the server as optimal or not; the registry state is
                // cleared right after.
                _serversService.SelectServer(lastServer, isOptimalServer, true);
                _logger.LogInformation($"Reconnecting to last server: {lastServer.Name} (ID: {lastServer.Id})");

                // Clear registry state after initiating reconnection
                registryConnectionStateService.ClearConnectionState();
                // Returning here skips the Autoconnect setting, so a restored session takes
                // precedence over it.
                return;
            }
            else
            {
                _logger.LogError($"Server with ID {registryServerId} not found. Clearing registry state.");
                // When the server is not found, the state is cleared and the Autoconnect setting
                // below applies instead.
                registryConnectionStateService.ClearConnectionState();
            }
        }
        
        // Fall back to auto-connect setting if no registry state or server not found
        var autoConnectMode = (AutoconnectMode)SettingsProvider.Instance.GetSetting("Autoconnect", (byte)0);

        // Optimum waits for the first OptimalServerRefreshedMessage if none has arrived yet;
        // otherwise it connects to the last known one after the delay.
        if (autoConnectMode == AutoconnectMode.Optimum)
        {
            if (_lastOptimalServer == null)
            {
                _needConnectToOptimal = true;
            }
            else
            {
                ConnectToOptimalServer(_lastOptimalServer);
            }
        }
        else if (autoConnectMode == AutoconnectMode.Specific)
        {
            // Defaults to id 0; the server must be among the supported servers' available ones, or
            // auto-connect is skipped with a log entry.
            var autoConnectServerId = SettingsProvider.Instance.GetSetting<int>("AutomationSelectedServerId", 0);

            var countryServer = ServiceLocator.ServersService.SupportedServers
                .FirstOrDefault(cs => cs.AvailableServers.Any(s => s.Id == autoConnectServerId));
            var autoConnectServer = countryServer?.AvailableServers.FirstOrDefault(s => s.Id == autoConnectServerId);

            if (autoConnectServer != null)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(DelayBeforeReconnect);
                        _serversService.SelectServer(autoConnectServer, false, true);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Failed to connect to optimal server: " + ex.Message);
                    }
                });
            }
            else
            {
                _logger.LogInformation($"Auto-connect server {autoConnectServerId} is not among available servers for the current protocol. Auto-connect skipped.");
            }
        }
    }

    /// <summary>
    /// Always records the latest optimal server, but connects only once: when startup asked for it
    /// and the server is not null.
    /// </summary>
    private void OnOptimalServerRefreshed(object recipient, OptimalServerRefreshedMessage message)
    {
        _lastOptimalServer = message.Server;

        if (message.Server == null || !_needConnectToOptimal)
        {
            return;
        }

        _needConnectToOptimal = false;
        ConnectToOptimalServer(message.Server);
    }

    /// <summary>
    /// Waits DelayBeforeReconnect on the thread pool, then selects the server as optimal; errors
    /// are only logged.
    /// </summary>
    private void ConnectToOptimalServer(Server server)
        => _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(DelayBeforeReconnect);
                ServiceLocator.ServersService.SelectServer(server, true, true);
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to connect to optimal server: " + ex.Message);
            }
        });

    /// <summary>
    /// Connection timeout for the OpenVPN and WireGuard starts. If the state is still Connecting
    /// after 30 s, the attempt is stopped and forced to Disconnected. A broken session keeps the
    /// Connecting display and stays silent, and so does an Auto cycle; otherwise the user gets an
    /// error.
    /// </summary>
    private async Task StartConnectionTimeoutAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(ConnectionTimeoutMs, token);

            // SetCurrentState cancels this on Connected or Disconnected, so it only fires for a
            // start that is stuck.
            if (CurrentState == VpnState.Connecting)
            {
                _logger.LogError($"Connection timeout after {ConnectionTimeoutMs}ms. State is still CONNECTING.");

                Disconnect();

                // A failed OpenVPN start may leave its process and split routes behind.
                if (CurrentProtocol is VpnProtocol.OpenVPN or VpnProtocol.Chameleon)
                {
                    OpenVpnProcessGuard.KillOrphans();
                    ProviderLocator.VpnBypassProvider.RemoveDefaultSplitRoutes();
                }

                // Forced here because Disconnect only queued the client stop.
                SetCurrentState(VpnState.Disconnected);

                if (IsConnectionBroken)
                {
                    // A recovery attempt: the session stays on the recovery display and the
                    // reconnect logic drives the next attempt. No error dialog.
                    _logger.LogInformation("Reconnect attempt timed out; ReconnectProvider will retry.");
                    DisplayedVpnState = VpnState.Connecting;
                    return;
                }

                DisplayedVpnState = VpnState.Disconnected;

                // An Auto attempt shows one error only after the whole cycle finds nothing.
                if (ServiceLocator.AutoProtocolConnectService.IsAutoConnecting)
                {
                    _logger.LogInformation("Auto attempt timed out; no error dialog, Auto tries the next candidate.");
                    return;
                }

                var failedTitle = Application.Current?.TryFindResource("VpnConnectionFailedTitleString")?.ToString()
                    ?? "Connection Failed";
                var timeoutMessage = Application.Current?.TryFindResource("ConnectionTimeOutString")?.ToString()
                    ?? "Connection timed out. Check WireGuard.log for details.";

                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(StatusType.Error, ProgressStatusType.None, [failedTitle, timeoutMessage]));
            }
        }
        catch (TaskCanceledException)
        {
            // A cancelled Task.Delay throws TaskCanceledException, which ends the timeout
            // silently.
            return;
        }
    }

    /// <summary>
    /// Clears _connectCts only if it still holds the expected source, then cancels that source, so
    /// a newer attempt's source is left untouched. Exceptions from the cancel are swallowed.
    /// </summary>
    private void CancelVpnConnection(CancellationTokenSource expected)
    {
        try
        {
            // Only the given start attempt is swapped out and cancelled; a newer one stays.
            if (expected != null && Interlocked.CompareExchange(ref _connectCts, null, expected) == expected)
            {
                expected.Cancel();
            }
        }
        catch
        {
            // Ignored
        }
    }
}
