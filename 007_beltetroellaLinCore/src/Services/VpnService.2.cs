/*
 * Runs VPN connections over OpenVPN, AmneziaWG, native L2TP/PPTP and Xray clients behind one
 * service that tracks a single current server, protocol and state. The constructor registers each
 * client with a client manager and subscribes to the manager's state and byte events, plus
 * messenger messages for server selection, server loading and optimal-server refresh. ConnectAsync
 * reads the protocol setting, waits out any transitional state, builds a protocol-specific config
 * and starts the matching client. Client callbacks then feed SetCurrentState, which derives the
 * user-facing DisplayedVpnState, flags broken connections and broadcasts each change. Disconnect
 * maps the current protocol back to its client and cancels the pending connect token on a
 * background task. On the first server load the service restores a saved connection or applies the
 * autoconnect setting.
 */
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Network;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Providers.Protocols;
using beltetro.ellaLin.Models;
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
using VpnManager.Abstracts;
using VpnManager.Abstracts.Entities;
using VpnManager.AmneziaWG.Core;
using VpnManager.Native.Core;
using VpnManager.Native.Infrastructure;
using VpnManager.OpenVPN.Core;
using VpnManager.OpenVPN.Infrastructure;
using VpnManager.WireGuard.Infrastructure;
using VpnManager.XRay.Core;
using VpnManager.XRay.Infrastructure;
using ILogger = VpnManager.Abstracts.Interfaces.ILogger;
using ServerDto = beltetro.ellaLin.Models.Server.Server;
using VpnProtocol = beltetro.ellaLin.Models.Enums.VpnProtocol;

namespace beltetro.ellaLin.Core.Services;

public class VpnService : beltetro.ellaLin.Models.Interfaces.IVpnService, IDisposable
{
    /// <summary>
    /// Milliseconds to wait before an automatic server selection is issued; both autoconnect paths
    /// use it.
    /// </summary>
    private const int DelayBeforeReconnect = 1500;
    /// <summary>
    /// Byte-statistics interval in milliseconds, applied to every client at construction and again
    /// on each Connected callback.
    /// </summary>
    private const int BytesStatsInterval = 2000;
    /// <summary>
    /// Set when OptimalServer autoconnect runs before any optimal server has been reported;
    /// OnOptimalServerRefreshed consumes it once.
    /// </summary>
    private bool _needConnectToOptimal;
    /// <summary>
    /// Makes OnServersLoaded act only on the first ServersLoadedMessage.
    /// </summary>
    private bool _isServersLoaded;
    /// <summary>
    /// Only the WireGuard branch of ConnectAsync arms this 30-second timeout.
    /// </summary>
    private const int ConnectionTimeoutMs = 30000;
    /// <summary>
    /// True from the start of an Xray connect until the next Disconnect; SetCurrentState uses it to
    /// run a reachability check when Connected arrives.
    /// </summary>
    private bool _isConnectingByXray;
    private VpnState _lastVpnState;

    /// <summary>
    /// Latest server from OptimalServerRefreshedMessage, possibly null, so OptimalServer
    /// autoconnect can start at once if the refresh came before the servers loaded.
    /// </summary>
    private ServerDto _lastOptimalServer;

    public ServerDto CurrentServer { get; private set; }
    public VpnState CurrentState { get; private set; }
    public VpnProtocol? CurrentProtocol { get; private set; }

    /// <summary>
    /// Set when an established connection drops; while it is set, SetCurrentState leaves the
    /// displayed state at Connecting until a Connected state clears it.
    /// </summary>
    public bool IsConnectionBroken { get; set; }
    /// <summary>
    /// Set while ConnectAsync tears down a different active server and cleared in its finally
    /// block; it suppresses the Xray check and shows Disconnected or Disconnecting as Connecting.
    /// </summary>
    public bool IsChangingServer { get; set; }

    private readonly beltetro.ellaLin.Models.Interfaces.ILogger _logger = ServiceLocator.Logger;
    private readonly beltetro.ellaLin.Models.Interfaces.IVpnConfigService _configService;
    private readonly IVpnClientManager _vpnClientManager;
    private readonly beltetro.ellaLin.Models.Interfaces.IServersService _serversService;
    private readonly beltetro.ellaLin.Models.Interfaces.IAutomationService _automationService;

    /// <summary>
    /// Token handed to a client's Connect; each attempt replaces it and Disconnect cancels it.
    /// </summary>
    private CancellationTokenSource _connectCts;
    /// <summary>
    /// Token for StartConnectionTimeoutAsync; Disconnect cancels it, and so does every Connected or
    /// Disconnected state.
    /// </summary>
    private CancellationTokenSource _timeoutCts;
    /// <summary>
    /// Token for the wait in ConnectAsync; a newer call that switches servers cancels the previous
    /// call's wait.
    /// </summary>
    private CancellationTokenSource _reconnectCts;

    public event EventHandler<VpnState> StateReceived;

    public event EventHandler<BytesResponseEventArgs> BytesReceived;

    private VpnState _displayedVpnState;
    public VpnState DisplayedVpnState
    {
        get => _displayedVpnState;
        set
        {
            // The message is sent only on a real change, so assigning the same value again sends
            // nothing.
            if (_displayedVpnState != value)
            {
                _displayedVpnState = value;
                WeakReferenceMessenger.Default.Send(new DisplayedVpnStateChangedMessage(value));
            }
        }
    }

    /// <summary>
    /// Runs the migration first, then registers the clients before wiring the manager events, and
    /// registers the messenger handlers last.
    /// </summary>
    public VpnService()
    {
        _serversService = ServiceLocator.ServersService;
        _automationService = ServiceLocator.AutomationService;
        _configService = ServiceLocator.VpnConfigService;
        _vpnClientManager = new VpnClientManager();

        MigrateLegacySplitTunnelIps();

        var openVpnClient = new OpenVpnClient(
            Constants.OpenVpnFolder,
            appName: "beltetro.name VPN",
            logger: _logger
        );
        openVpnClient.EnableNativeLogging("OpenVPN.log");
        openVpnClient.BytesStatsInterval = BytesStatsInterval;

        var wireGuardClient = new AmneziaWgClient(
            appName: "beltetro.ellaLin",
            logger: _logger);
        wireGuardClient.EnableNativeLogging("WireGuard.log");
        wireGuardClient.BytesStatsInterval = BytesStatsInterval;

        var nativeVpnClient = new NativeVpnClient(
            applicationName: "beltetro.ellaLin"
            , logger: _logger);
        nativeVpnClient.EnableNativeLogging("L2TP_PPTP.log");
        nativeVpnClient.BytesStatsInterval = BytesStatsInterval;

        var xrayVpnClient = new XRayVpnClient(_logger);
        xrayVpnClient.EnableNativeLogging("Xray.log");
        xrayVpnClient.BytesStatsInterval = BytesStatsInterval;

        _vpnClientManager.RegisterClient(VpnManager.Abstracts.Entities.VpnProtocol.OpenVpn, openVpnClient);
        _vpnClientManager.RegisterClient(VpnManager.Abstracts.Entities.VpnProtocol.WireGuard, wireGuardClient);
        // L2TP and PPTP share one NativeVpnClient instance, so either key returns the same client.
        _vpnClientManager.RegisterClient(VpnManager.Abstracts.Entities.VpnProtocol.L2Tp, nativeVpnClient);
        _vpnClientManager.RegisterClient(VpnManager.Abstracts.Entities.VpnProtocol.Pptp, nativeVpnClient);
        _vpnClientManager.RegisterClient(VpnManager.Abstracts.Entities.VpnProtocol.Xray, xrayVpnClient);

        // State events carry the client-library protocol as sender; VpnClient_StateReceived drops
        // events from clients other than the current one.
        _vpnClientManager.VpnStateChanged += VpnClient_StateReceived;
        _vpnClientManager.VpnBytesReceived += VpnClient_BytesReceived;

        // WeakReferenceMessenger holds these registrations weakly, so they do not keep the service
        // alive.
        WeakReferenceMessenger.Default.Register<VpnService, SelectedServerChangedMessage>(this,
            OnSelectedServerChanged);

        WeakReferenceMessenger.Default.Register<VpnService, ServersLoadedMessage>(this, OnServersLoaded);

        WeakReferenceMessenger.Default.Register<VpnService, OptimalServerRefreshedMessage>(this,
            OnOptimalServerRefreshed);
    }

    private static void MigrateLegacySplitTunnelIps()
    {
        var legacyIps = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "203.0.113.10",
            "203.0.113.11"
        };

        var splitTunnelIpProvider = ProviderLocator.SplitTunnelIpProvider;
        var currentIps = splitTunnelIpProvider.GetIpAddresses();
        if (currentIps.Count == 0 || !currentIps.All(ip => legacyIps.Contains(ip)))
            return;

        splitTunnelIpProvider.ClearIpAddresses();
    }

    /// <summary>
    /// A null server falls back to the servers service's current server. The Auto protocol is
    /// handed off entirely, and the protocol-specific Connect calls are not awaited: their results
    /// arrive through state callbacks.
    /// </summary>
    public async Task ConnectAsync(ServerDto server = null)
    {
        // The protocol is stored as a byte setting with default 0 and cast directly to the enum.
        var protocol = (VpnProtocol)SettingsProvider.Instance.GetSetting<byte>("Protocol", 0);
        if (protocol == VpnProtocol.Auto)
        {
            await ServiceLocator.AutoProtocolConnectService.ConnectAutoAsync(server);
            return;
        }

        var autoConnectHyperText = ProviderLocator.ObfuscationProvider.GetObfuscations(protocol);

        _logger.LogInformation(
            $"Start connecting to VPN. {server?.Id ?? -1}. Server: {server?.Name}. Protocol: {protocol}. Obf: {autoConnectHyperText}");

        // A null server argument counts as different whenever the current server has an Id, so the
        // active connection is torn down first.
        if (CurrentState.IsActive() && server?.Id != CurrentServer?.Id)
        {
            IsChangingServer = true;

            try
            {
                _logger.LogInformation($"Cancelling reconnect task. {CurrentServer?.Id ?? -1}");
                // Cancels the wait of any earlier ConnectAsync call that is still in progress.
                _reconnectCts?.Cancel();
                Disconnect();
            }
            catch (Exception ex)
            {
                ServiceLocator.Logger.LogError($"Error while cancelling reconnect: {ex.Message}");
            }
        }

        // The loop polls until the state leaves Connecting and Disconnecting, so a teardown or a
        // parallel attempt finishes first.
        DisplayedVpnState = VpnState.Connecting;
        _reconnectCts = new CancellationTokenSource();
        await WaitForDisconnectAsync(_reconnectCts.Token);

        // If another attempt reached Connected during the wait, that connection is kept and
        // nothing is restarted.
        if (CurrentState == VpnState.Connected)
        {
            DisplayedVpnState = VpnState.Connected;
            return;
        }

        // Task.Delay throws when the token is cancelled mid-wait, so this check covers
        // cancellation that lands after the loop has already exited.
        if (_reconnectCts.IsCancellationRequested)
        {
            DisplayedVpnState = VpnState.Disconnected;
            return;
        }

        try
        {
            _logger.LogInformation(
                $"Connecting to VPN. {server?.Id ?? -1}. Server: {server?.Name}. Protocol: {protocol}. Obf: {autoConnectHyperText}"
            );
            // If cancelling the old token throws, the state is reset to Disconnected, yet the
            // attempt still goes on below with a fresh token.
            _connectCts?.Cancel();
        }
        catch (Exception ex)
        {
            SetCurrentState(VpnState.Disconnected);
            DisplayedVpnState = VpnState.Disconnected;
            ServiceLocator.Logger.LogInformation($"Error while cancelling reconnect: {ex.Message}");
        }

        _connectCts = new CancellationTokenSource();

        try
        {
            SetCurrentState(VpnState.Connecting);
            DisplayedVpnState = VpnState.Connecting;

            // With no server available an InvalidOperationException is thrown; the catch below
            // clears CurrentServer and resets the state.
            if (server is null)
            {
                var currentServer = _serversService.GetCurrentServer();

                if (currentServer is null)
                    throw new InvalidOperationException("Undefined server");

                server = currentServer;
            }

            CurrentServer = server;
            CurrentProtocol = (VpnProtocol)(int)protocol;

            switch (CurrentProtocol)
            {
                case VpnProtocol.UDP:
                case VpnProtocol.TCP:

                    // OpenVPN builds its config from the UDP or TCP transport.
                    var openVpnConfig = _configService.PrepareOpenVPNConfig((VpnProtocol)(int)protocol, server);

                    _vpnClientManager.GetClient<OpenVpnConfig>(VpnManager.Abstracts.Entities.VpnProtocol.OpenVpn)
                        .Connect(openVpnConfig, _connectCts.Token);

                    break;

                case VpnProtocol.WireGuard:

                    var wireGuardConfig = await _configService.PrepareWireGuardConfigAsync(server);

                    _logger.LogInformation($"WireGuard config prepared. PrivateIp={wireGuardConfig.PrivateIp}");
                    var wgClient = (AmneziaWgClient)_vpnClientManager.GetClient<WireGuardConfig>(VpnManager.Abstracts.Entities.VpnProtocol.WireGuard);
                    
                    // Собираем endpoint из конфига и HTTP API для исключения из туннеля
                    var endpointIps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var ep in wgClient.ReadPeerEndpoints(wireGuardConfig.ConfigFilePath))
                        endpointIps.Add(ep);
                    
                    // Добавляем IP httpd сервера (для запросов обфускации)
                    if (server.Services?.TryGetValue("httpd", out var httpdService) == true)
                    {
                        if (!string.IsNullOrWhiteSpace(httpdService?.Ip))
                            endpointIps.Add(httpdService.Ip);
                    }
                    
                    // The routes are added before Connect, so they already exist when the tunnel
                    // comes up.
                    ProviderLocator.VpnBypassProvider.AddVpnEndpointBypassRoutes(endpointIps);
                    
                    wgClient.Connect(wireGuardConfig, _connectCts.Token);
                    _logger.LogInformation("AmneziaWG Connect() called. Waiting for state callback...");
                    // The previous timer is cancelled first, so at most one timeout per attempt
                    // can fire; the task is not awaited.
                    _timeoutCts?.Cancel();
                    _timeoutCts = new CancellationTokenSource();
                    _ = StartConnectionTimeoutAsync(_timeoutCts.Token);

                    break;

                case VpnProtocol.L2Tp or VpnProtocol.Pptp:

                    // Maps the app's enum to the client library's enum for the config.
                    var clientProtocol = CurrentProtocol switch
                    {
                        VpnProtocol.L2Tp => VpnManager.Abstracts.Entities.VpnProtocol.L2Tp,
                        VpnProtocol.Pptp => VpnManager.Abstracts.Entities.VpnProtocol.Pptp
                    };

                    // Fetched with the L2Tp key for both protocols because the same instance is
                    // registered under both keys.
                    var client = _vpnClientManager.GetClient<NativeVpnConfig>(VpnManager.Abstracts.Entities.VpnProtocol.L2Tp);

                    // Both credentials come from settings and are null when missing.
                    var registryId = SettingsProvider.Instance.GetSetting<string>("SelectedCode", null);
                    var registryPassword = SettingsProvider.Instance.GetSetting<string>("L2TpPptpPassword", null);
                    var localServerIp = string.Empty;

                    // The service is looked up by the protocol's enum name, such as "L2Tp" or
                    // "Pptp".
                    if (server.Services?.TryGetValue(CurrentProtocol.ToString() ?? string.Empty, out var service) == true)
                        localServerIp = service.Ip;

                    // Without a service entry named after the protocol there is no address to
                    // dial; the state is set back to Disconnected before leaving the switch.
                    if (string.IsNullOrWhiteSpace(localServerIp))
                    {
                        SetCurrentState(VpnState.Disconnected);
                        DisplayedVpnState = VpnState.Disconnected;
                        break;
                    }

                    var nativeVpnClientConfig = new NativeVpnConfig(
                        localServerIp,
                        clientProtocol,
                        registryId,
                        registryPassword,
                        "<L2TP_PRESHARED_KEY>"
                    );

                    // Waits out the time left after a password change. For example, if the stored
                    // timestamp is 12 seconds ahead of now, secondsLeft is 12, the delay is 12000
                    // ms, and the stamp is then reset to 0 so later connects do not wait.
                    if (ProviderLocator.L2TpPptpProvider.DelayAfterChangingPasswordTimeStamp > 0)
                    {
                        var secondsLeft = ProviderLocator.L2TpPptpProvider.DelayAfterChangingPasswordTimeStamp -
                                          DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        if (secondsLeft > 0)
                            await Task.Delay((int)secondsLeft * 1000);
                        ProviderLocator.L2TpPptpProvider.DelayAfterChangingPasswordTimeStamp = 0;
                    }

                    client.Connect(nativeVpnClientConfig, _connectCts.Token);

                    break;

                case VpnProtocol.XRay:
                    var xrayClient = _vpnClientManager.GetClient<XRayConfig>(VpnManager.Abstracts.Entities.VpnProtocol.Xray);

                    // The returned string serves both as an existence check and as ServerIp below,
                    // while the client reads the config from a fixed file path.
                    var xrayConfigFilePath = ProviderLocator.XrayProvider.PrepareXRayConfig(server.Id ?? -1, server.LanIp);

                    // Both the fixed config file and a non-empty return value are required;
                    // otherwise the state goes back to Disconnected without calling Connect.
                    if (!File.Exists(Path.Combine(Constants.AppDataVersionFolder, "xray_config.json")) || string.IsNullOrEmpty(xrayConfigFilePath))
                    {
                        ServiceLocator.Logger.LogInformation("XRay config file not found.");
                        SetCurrentState(VpnState.Disconnected);
                        DisplayedVpnState = VpnState.Disconnected;
                        break;
                    }

                    var xrayClientConfig = new XRayConfig
                    {
                        ConfigPath = Path.Combine(Constants.AppDataVersionFolder, "xray_config.json"),
                        LocalIp = ProviderLocator.XrayLoopbackEndpointProvider.LocalIp,
                        LocalPort = ProviderLocator.XrayLoopbackEndpointProvider.LocalPort,
                        ServerIp = xrayConfigFilePath,
                        ExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "XRay", "ExternalBinaries", "xray.exe")
                    };

                    // Lets SetCurrentState check Xray reachability when Connected arrives.
                    _isConnectingByXray = true;

                    xrayClient.Connect(xrayClientConfig, _connectCts.Token);

                    break;

                default:
                    // Caught below, where the state is reset to Disconnected.
                    throw new NotSupportedException($"Protocol {CurrentProtocol} is not supported");
            }
        }
        catch (Exception ex)
        {
            CurrentServer = null;
            _logger.LogError($"Failed to connect VPN: {ex.Message}");
            SetCurrentState(VpnState.Disconnected);
            DisplayedVpnState = VpnState.Disconnected;
        }
        finally
        {
            // Runs on success and on failure, so a server change never leaves the flag set.
            IsChangingServer = false;
        }
    }

    /// <summary>
    /// Returns at once when the state is neither Disconnecting nor Connecting; otherwise it polls
    /// every 100 ms, and cancellation ends it with TaskCanceledException.
    /// </summary>
    public async Task WaitForDisconnectAsync(CancellationToken token)
    {
        while (CurrentState is VpnState.Disconnecting or VpnState.Connecting)
        {
            await Task.Delay(100, token);
        }
    }

    public void Disconnect()
    {
        // The timeout is cancelled even when nothing is active.
        _timeoutCts?.Cancel();

        try
        {
            // When nothing is active, only the displayed state is corrected.
            if (!CurrentState.IsActive())
            {
                DisplayedVpnState = VpnState.Disconnected;
                return;
            }

            ServiceLocator.Logger.LogInformation($"Disconnecting from VPN. {CurrentServer?.Id ?? -1}");
            if (CurrentProtocol is { } protocol)
            {
                // Ikev2 is not among the protocols registered in the constructor.
                var clientProtocol = protocol switch
                {
                    VpnProtocol.UDP or VpnProtocol.TCP => VpnManager.Abstracts.Entities.VpnProtocol.OpenVpn,
                    VpnProtocol.WireGuard => VpnManager.Abstracts.Entities.VpnProtocol.WireGuard,
                    VpnProtocol.L2Tp => VpnManager.Abstracts.Entities.VpnProtocol.L2Tp,
                    VpnProtocol.Pptp => VpnManager.Abstracts.Entities.VpnProtocol.Pptp,
                    VpnProtocol.XRay => VpnManager.Abstracts.Entities.VpnProtocol.Xray,
                    _ => VpnManager.Abstracts.Entities.VpnProtocol.Ikev2
                };

                var client = _vpnClientManager.GetClient(clientProtocol);
                
                if (client is not null)
                {
                    // A client that is already down or going down is not asked again; the service
                    // records Disconnected itself. Otherwise the new state arrives through the
                    // client's callback.
                    if (client.State is VpnState.Disconnected or VpnState.Disconnecting)
                    {
                        SetCurrentState(VpnState.Disconnected);
                    }
                    else
                    {
                        client.Disconnect();
                    }
                }

                if (_isConnectingByXray)
                {
                    _isConnectingByXray = false;
                }

                ServiceLocator.Logger.LogInformation($"Disconnected VPN. {CurrentServer?.Id ?? -1}");

                // Captures the current token so the background task clears the field only if no
                // newer ConnectAsync has replaced it, then cancels the captured source; its
                // exceptions are swallowed.
                var connectCts = _connectCts;
                Task.Run(() =>
                {
                    try
                    {
                        Interlocked.CompareExchange(ref _connectCts, null, connectCts);
                        connectCts?.Cancel();
                    }
                    catch
                    {
                    }
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError($"Error while disconnecting: {ex.Message}");
        }
    }

    public void Dispose()
    {
        Disconnect();
        // Only the WireGuard client's native logging is switched off here.
        _vpnClientManager.GetClient(VpnManager.Abstracts.Entities.VpnProtocol.WireGuard).DisableNativeLogging();
    }

    /// <summary>
    /// Ignores events from clients that don't match CurrentProtocol. For example, a late OpenVpn
    /// Disconnected arriving after a switch to WireGuard leaves the state untouched.
    /// </summary>
    private void VpnClient_StateReceived(object sender, VpnState state)
    {
        _logger.LogInformation($"VpnClient_StateReceived: protocol={sender}, state={state}");
        if (sender is VpnManager.Abstracts.Entities.VpnProtocol clientProtocol)
        {
            var matches = CurrentProtocol is { } p && clientProtocol switch
            {
                VpnManager.Abstracts.Entities.VpnProtocol.OpenVpn => p is VpnProtocol.UDP or VpnProtocol.TCP,
                VpnManager.Abstracts.Entities.VpnProtocol.WireGuard => p == VpnProtocol.WireGuard,
                VpnManager.Abstracts.Entities.VpnProtocol.L2Tp => p == VpnProtocol.L2Tp,
                VpnManager.Abstracts.Entities.VpnProtocol.Pptp => p == VpnProtocol.Pptp,
                VpnManager.Abstracts.Entities.VpnProtocol.Xray => p == VpnProtocol.XRay,
                _ => false
            };

            if (matches)
            {
                SetCurrentState(state);

                // The stats interval is reapplied on every Connected event from the matching
                // client.
                if (state == VpnState.Connected)
                {
                    var stateClient = _vpnClientManager.GetClient(clientProtocol);
                    if (stateClient != null)
                        stateClient.BytesStatsInterval = BytesStatsInterval;
                }
            }
        }
    }

    private void VpnClient_BytesReceived(object sender, BytesResponseEventArgs args)
    {
        // Forwards the client's byte counts unchanged, with this service as sender.
        BytesReceived?.Invoke(this, args);
    }

    /// <summary>
    /// Cancels the timeout on Connected or Disconnected even when the state is unchanged; after
    /// that, an unchanged state returns early with no events.
    /// </summary>
    private void SetCurrentState(VpnState state)
    {
        ServiceLocator.Logger.LogInformation($"Change VPN state to {state}");
        if (state is VpnState.Connected or VpnState.Disconnected)
        {
            _timeoutCts?.Cancel();
        }
        if (CurrentState == state) return;

        // _lastVpnState keeps the state from before this change, so the branch below can detect a
        // drop from Connected.
        _lastVpnState = CurrentState;

        CurrentState = state;

        // A drop from Connected marks the connection as broken. For example, on WireGuard a change
        // from Connected to Disconnected shows Connecting without calling Disconnect, while on TCP
        // a change from Connected to Connecting also calls Disconnect.
        if ((_lastVpnState == VpnState.Connected && state == VpnState.Disconnected) ||
            (_lastVpnState == VpnState.Connected &&
             CurrentProtocol is VpnProtocol.UDP or VpnProtocol.TCP &&
             state == VpnState.Connecting))
        {
            IsConnectionBroken = true;

            DisplayedVpnState = VpnState.Connecting;

            if (CurrentProtocol is VpnProtocol.UDP or VpnProtocol.TCP)
                Disconnect();
        }
        else if (!IsChangingServer && _isConnectingByXray && CurrentProtocol == VpnProtocol.XRay && state == VpnState.Connected)
        {
            // The check runs on the thread pool, and the displayed state keeps its previous value
            // until it finishes: success shows Connected, failure disconnects.
            Task.Run(async () =>
            {
                var result = await ProviderLocator.XrayProvider.CheckXrayConnectionAsync(CurrentServer?.LanIp ?? string.Empty);

                if (result)
                {
                    DisplayedVpnState = VpnState.Connected;
                }
                else
                {
                    Disconnect();
                }
            });
        }
        else if (!IsConnectionBroken || state == VpnState.Connected)
        {
            if (state == VpnState.Connected)
                IsConnectionBroken = false;

            // During a server change, the old server's teardown is shown as Connecting.
            DisplayedVpnState = IsChangingServer && state is VpnState.Disconnected or VpnState.Disconnecting ? VpnState.Connecting : state;
        }

        // Raised for every real change, whichever branch ran above.
        StateReceived?.Invoke(this, state);

        WeakReferenceMessenger.Default.Send(new VpnStateChangedMessage(state, CurrentProtocol));
    }

    private void OnSelectedServerChanged(object recipient, SelectedServerChangedMessage message)
    {
        // Each selection starts a connect on the thread pool; the task is not awaited, so its
        // exceptions are not observed here.
        Task.Run(async () => await ConnectAsync(message.Server));
    }

    /// <summary>
    /// This is async void and guarded by _isServersLoaded, so only the first load restores a saved
    /// connection or autoconnects.
    /// </summary>
    private async void OnServersLoaded(object recipient, ServersLoadedMessage message)
    {
        if (_isServersLoaded) return;

        _isServersLoaded = true;

        var registryService = ServiceLocator.RegistryConnectionStateService;

        // Проверяем, есть ли сохраненное состояние подключения в реестре
        var (wasConnected, registryServerId) = registryService.GetLastConnectionState();

        // A saved id of -1 means no server, and -2 means the optimal server.
        if (wasConnected && registryServerId != -1)
        {
            _logger.LogInformation(
                $"Found last connection state in registry. Attempting to reconnect to server ID: {registryServerId}");

            var isOptimal = registryServerId == -2;

            var server = isOptimal
                ? _serversService.GetCurrentOptimalServer()
                : _serversService.ServersSource.SelectMany(sc => sc.Servers)
                    .FirstOrDefault(s => s.Id == registryServerId);

            if (server is not null)
            {
                // After a server is found, the saved state is cleared and the early return skips
                // autoconnect.
                _serversService.SelectServer(server, isOptimal, true);
                _logger.LogInformation($"Reconnecting to last server: {server.Name} (ID: {server.Id})");

                // Очищаем состояние после попытки переподключения
                registryService.ClearConnectionState();
                return;
            }

            // An unknown id clears the saved state and falls through to the autoconnect setting.
            _logger.LogError($"Server with ID {registryServerId} not found. Clearing registry state.");
            registryService.ClearConnectionState();
        }

        // Если нет сохраненного состояния, используем обычные настройки
        var autoconnectMode = (AutoconnectMode)SettingsProvider.Instance.GetSetting<byte>("Autoconnect", 0);

        switch (autoconnectMode)
        {
            case AutoconnectMode.OptimalServer:

                // Connects at once if an optimal server is already known; otherwise it waits for
                // the next refresh.
                if (_lastOptimalServer is not null)
                {
                    ConnectToOptimalServer(_lastOptimalServer);
                }
                else
                {
                    _needConnectToOptimal = true;
                }

                break;

            case AutoconnectMode.SelectedServer:
                // The id defaults to 0 and is searched across all country groups; if no server
                // matches, nothing happens.
                var autoConnectServerId = SettingsProvider.Instance.GetSetting<int>("AutomationSelectedServerId", 0);

                var autoConnectCountry = ServiceLocator.ServersService.ServersSource.FirstOrDefault(cs =>
                    cs.Servers.Any(s => s.Id == autoConnectServerId));

                var autoConnectServer = autoConnectCountry?.Servers.FirstOrDefault(s => s.Id == autoConnectServerId);

                if (autoConnectServer is not null)
                    Task.Run(async () =>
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

                break;
        }
    }

    /// <summary>
    /// Always stores the latest server, even null, but connects only when a connect is pending. The
    /// flag is cleared first, so a later refresh does not connect again.
    /// </summary>
    private void OnOptimalServerRefreshed(object recipient, OptimalServerRefreshedMessage message)
    {
        _lastOptimalServer = message.Server;

        if (message.Server is null || !_needConnectToOptimal)
            return;

        _needConnectToOptimal = false;
        ConnectToOptimalServer(message.Server);
    }

    private void ConnectToOptimalServer(ServerDto server)
    {
        // Waits DelayBeforeReconnect, then selects the server as optimal on the thread pool;
        // failures are only logged.
        Task.Run(async () =>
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
    }

    /// <summary>
    /// Waits 30000 ms and acts only if the state is still Connecting: it disconnects, forces
    /// Disconnected and sends an error status. Cancellation from Disconnect or SetCurrentState ends
    /// it quietly.
    /// </summary>
    private async Task StartConnectionTimeoutAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(ConnectionTimeoutMs, token);

            if (CurrentState == VpnState.Connecting)
            {
                // State stuck in Connecting
                _logger.LogError($"Connection timeout after {ConnectionTimeoutMs}ms. State is still CONNECTING.");

                Disconnect();
                SetCurrentState(VpnState.Disconnected);
                DisplayedVpnState = VpnState.Disconnected;

                // Both texts come from the WPF application resources, with English fallbacks when
                // a key is missing.
                var failureMessage = System.Windows.Application.Current.TryFindResource("VpnConnectionFailedTitleString")?.ToString() ?? "Connection Failed";
                var stuckMessage = System.Windows.Application.Current.TryFindResource("ConnectionTimeOutString")?.ToString() ?? "Connection timed out. Check WireGuard.log for details.";

                WeakReferenceMessenger.Default.Send(new StatusChangedMessage(
                    StatusType.Error,
                    ProgressStatusType.None,
                    new List<string> { failureMessage, stuckMessage },
                    true
                ));
            }
        }
        catch (TaskCanceledException)
        {
            // Cancelled because connection succeeded or user disconnected
        }
    }

    /// <summary>
    /// Swaps the field to null atomically and cancels the source it took, so concurrent calls
    /// cancel it at most once; exceptions are swallowed.
    /// </summary>
    private void CancelVpnConnection()
    {
        try
        {
            if (_connectCts is null)
                return;

            Interlocked.Exchange(ref _connectCts, null)?.Cancel();
        }
        catch
        {
        }
    }
}
