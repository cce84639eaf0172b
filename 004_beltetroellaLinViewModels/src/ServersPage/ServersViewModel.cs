/*
 * Backs the servers page: once Initialize registers it on the default weak-reference messenger, it
 * turns app-wide messages about loaded servers, VPN state, authorization, public IP, network,
 * timer ticks, settings and retries into bindable properties. LoadServers stores the supported
 * country list and any request-only entries. UpdateAllServersAsync then snapshots search and sort,
 * filters and sorts through the servers provider, and adds the items to AllServers in batches on
 * the synchronization context. A one-slot semaphore serializes these rebuilds: each caller
 * acquires it, the rebuild releases it, and a debouncer re-runs the rebuild when the search text
 * changed meanwhile. The Connect command passes a throttle, a state check, authorization, network,
 * password and server-availability checks before it starts the tunnel in the background.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using beltetro.ellaLin.Core;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Dialogs;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Interfaces.Dialogs;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using VpnManager.Abstracts;
using VpnManager.Abstracts.Entities;
using CountryServer = beltetro.ellaLin.Models.Server.CountryServer;
using DataSizeUnit = beltetro.ellaLin.Models.Enums.DataSizeUnit;
using AuthState = beltetro.ellaLin.Models.Enums.AuthState;
using Server = beltetro.ellaLin.Models.Server.Server;
using SortOrder = System.Windows.Forms.SortOrder;
using VpnProtocol = beltetro.ellaLin.Models.Enums.VpnProtocol;


namespace beltetro.ellaLin.ViewModels.ServersPage;

public partial class ServersViewModel : ObservableObject
{
    #region Constants

    /// <summary>
    /// ConnectExecuteAsync treats an L2TP/PPTP password made only of the character with this code,
    /// or an empty one, as not entered and asks for it in a dialog.
    /// </summary>
    private const int PasswordSymbol = 42;
    /// <summary>
    /// Compared with the runtime-reported memory rounded to whole GB; at or below this value the
    /// single-frame display mode is switched on.
    /// </summary>
    private const int MinimumRamCount = 16;

    #endregion

    #region Services and Fields

    private readonly IVpnService _vpnService =
        ServiceLocator.VpnService;

    private readonly IServersService _serversService =
        ServiceLocator.ServersService;

    private readonly SettingsProvider _settingsProvider =
        SettingsProvider.Instance;

    private readonly IpService _ipService =
        ServiceLocator.IpService;

    /// <summary>
    /// Snapshot of the supported country list from the last successful LoadServers; it is cleared
    /// and refilled on each load and is the source every list rebuild copies from.
    /// </summary>
    private readonly List<CountryServer> _allCountryServers = [];

    /// <summary>
    /// Countries that can only be requested, loaded from the "ServersByRequest" setting;
    /// CheckRequestServers removes entries whose country is already supplied.
    /// </summary>
    private readonly List<ServerByRequest> _serversByRequest = [];

    /// <summary>
    /// Search-text changes go through this debouncer, so a burst of keystrokes schedules a single
    /// list rebuild rather than one per character.
    /// </summary>
    private readonly Debouncer _searchDebouncer = new(500);

    #endregion

    #region Public Properties

    /// <summary>
    /// Read only by CheckRequestServers, which falls back to matching these names against request
    /// entries when no country servers are loaded.
    /// </summary>
    public List<string> ServersAdded { get; } = [];

    /// <summary>
    /// The bound server list. UpdateAllServersAsync clears and refills it on the synchronization
    /// context with CountryServer entries and, when there is no search, one AdditionalServers group
    /// of request entries.
    /// </summary>
    public ObservableCollection<BaseServer> AllServers { get; } = [];

    #endregion

    #region Private Properties

    private string _searchText = string.Empty;

    private SortOrder _sortOrder;

    private ServersListSortType _sortType;

    private VpnState _currentVpnState = VpnState.NotConnected;

    private DrawingImage? _selectedCountryIconPath;

    /// <summary>
    /// Initial count 1, so one rebuild runs at a time. Ownership rule: whoever calls
    /// UpdateAllServersAsync must already hold it, because that method's finally block releases it;
    /// calling without acquiring would raise the count above one.
    /// </summary>
    private readonly SemaphoreSlim _loadingServersSemaphoreSlim = new(1);

    private bool _isLocationResolved;

    private string _changeProtocolText = string.Empty;

    private bool _isSearchMode;

    private bool _isSearching;

    private bool _isPopupOpen;

    private bool _isNetworkAvailable;

    private bool _hasConnectingProblem;

    private string _locationIp = string.Empty;

    private string _locationAccessibleName = string.Empty;

    private bool _isUpdatingServers;

    private string _received = string.Empty;

    private string _sent = string.Empty;

    private string _status = string.Empty;

    private AuthState _authState;

    private string? _optimalServerName;

    private DataSizeUnit _receivedUnit = DataSizeUnit.Megabytes;

    private DataSizeUnit _sentUnit = DataSizeUnit.Megabytes;

    private IpReceivedState _lastReceivedState;

    #endregion
    /// <summary>
    /// Wires the traffic event and the commands. Message handlers are registered separately in
    /// Initialize, so no messages arrive until that is called.
    /// </summary>
    public ServersViewModel()
    {
        _vpnService.BytesReceived += OnBytesReceived;
        // Started without awaiting; the result comes back later through an IpReceivedMessage
        // handled by OnIpReceived.
        _ipService.RefreshInfoAsync(force: false);

        ConnectFromListCommand = new RelayCommand<Server>(ConnectFromListExecute);
        ConnectToOptimalServerCommand = new RelayCommand(ConnectToOptimalServerExecute);
        FilterAlphabeticServersCommand = new RelayCommand(FilterAlphabeticServersExecute);
        ConnectCommand = new AsyncRelayCommand(ConnectExecuteAsync);
        CloseCommand = new RelayCommand(CloseExecute);
        NavigateToGeneralPageCommand = new RelayCommand(NavigateToGeneralPageExecute);
        SignInCommand = new RelayCommand(SignInExecute);

        // Example: 15.8 GB rounds to 16, which is not above 16, so single-frame mode is on; 31.9
        // GB rounds to 32 and turns it off.
        Constants.DisplaySingleFrame = Math.Round(GetRamGbCount()) <= MinimumRamCount;
    }

    /// <summary>
    /// Physical memory of the machine in GB, as the runtime sees it.
    /// </summary>
    private static double GetRamGbCount() => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024d * 1024 * 1024);

    public IRelayCommand FilterAlphabeticServersCommand { get; }
    public IRelayCommand ConnectCommand { get; }
    public IRelayCommand CloseCommand { get; }
    public IRelayCommand SignInCommand { get; }
    public bool DisplaySingleFrame => Constants.DisplaySingleFrame;

    public bool IsSearching
    {
        get => _isSearching;
        set => SetProperty(ref _isSearching, value);
    }

    public bool IsSearchMode
    {
        get => _isSearchMode;
        set => SetProperty(ref _isSearchMode, value);
    }

    public ServersListSortType SortType
    {
        get => _sortType;
        set => SetProperty(ref _sortType, value);
    }

    public SortOrder SortOrder
    {
        get => _sortOrder;
        set
        {
            if (SetProperty(ref _sortOrder, value)) OnPropertyChanged(nameof(SortDirectionText));
        }
    }

    /// <summary>
    /// None, or any other value, gives an empty string, so no direction text is shown while the
    /// list uses optimal sorting.
    /// </summary>
    public string SortDirectionText => SortOrder switch
    {
        SortOrder.Ascending => Application.Current.TryFindResource("SortAscendingString")?.ToString() ?? string.Empty,
        SortOrder.Descending => Application.Current.TryFindResource("SortDescendingString")?.ToString() ?? string.Empty,
        _ => string.Empty
    };

    public string LocationIp
    {
        get => _locationIp;
        set => SetProperty(ref _locationIp, value);
    }

    public string LocationAccessibleName
    {
        get => _locationAccessibleName;
        set => SetProperty(ref _locationAccessibleName, value);
    }

    public bool IsLocationResolved
    {
        get => _isLocationResolved;
        set => SetProperty(ref _isLocationResolved, value);
    }

    public string Received
    {
        get => _received;
        set
        {
            if (SetProperty(ref _received, value))
                OnPropertyChanged(nameof(ReceivedAccessibleName));
        }
    }

    public string Sent
    {
        get => _sent;
        set
        {
            if (SetProperty(ref _sent, value))
                OnPropertyChanged(nameof(SentAccessibleName));
        }
    }

    // The accessible names combine the label with the current numeric
    // value and the localised size unit.
    public string ReceivedAccessibleName =>
        BuildTrafficAccessibleName(
            "BytesReceivedString", _received, _receivedUnit);

    public string SentAccessibleName =>
        BuildTrafficAccessibleName("BytesSentString", _sent, _sentUnit);

    /// <summary>
    /// Example: with the received label, value "1.5" and Gigabytes, the result is the label, "1.5"
    /// and the GB resource text joined by spaces. A missing resource or unknown unit contributes an
    /// empty part.
    /// </summary>
    private static string BuildTrafficAccessibleName(
        string labelKey, string value, DataSizeUnit unit)
    {
        string label = Application.Current.TryFindResource(labelKey)?.ToString()
                       ?? string.Empty;
        string unitKey = unit switch
        {
            DataSizeUnit.Megabytes => "BytesMbString",
            DataSizeUnit.Gigabytes => "BytesGbString",
            DataSizeUnit.Terabytes => "BytesTbString",
            _ => string.Empty,
        };
        string unitTail = !string.IsNullOrEmpty(unitKey)
            ? Application.Current.TryFindResource(unitKey)?.ToString()
              ?? string.Empty
            : string.Empty;
        // Trim drops the trailing space left when the unit tail is empty.
        return $"{label} {value} {unitTail}".Trim();
    }

    public string Status
    {
        get => _status;
        set
        {
            // The ConnectionTimeAccessibleName composes the status string,
            // so it is re-notified whenever the status changes.
            if (SetProperty(ref _status, value))
                OnPropertyChanged(nameof(ConnectionTimeAccessibleName));
        }
    }

    public DrawingImage? SelectedCountryIconPath
    {
        get => _selectedCountryIconPath;
        set => SetProperty(ref _selectedCountryIconPath, value);
    }

    public VpnState CurrentVpnState
    {
        get => _currentVpnState;
        set
        {
            // The Connect button's accessible name resolves per-state in
            // the ConnectButtonAccessibleName getter; raise its changed
            // event whenever the state mutates so the name binding
            // re-evaluates.
            if (SetProperty(ref _currentVpnState, value))
                OnPropertyChanged(nameof(ConnectButtonAccessibleName));
        }
    }

    public string ConnectButtonAccessibleName
    {
        get
        {
            // Register and WaitingActivation take priority over the VPN state, so the button reads
            // as Activate whatever the tunnel is doing. Idle and unknown states fall through to
            // Connect.
            string resourceKey = AuthState switch
            {
                AuthState.Register or AuthState.WaitingActivation =>
                    "ActivateButtonString",
                _ => CurrentVpnState switch
                {
                    VpnState.Connected => "DisconnectButtonString",
                    VpnState.Connecting => "ConnectingButtonString",
                    VpnState.Disconnecting => "DisconnectingButtonString",
                    _ => "ConnectButtonString",
                },
            };
            return Application.Current.TryFindResource(resourceKey)?.ToString()
                   ?? string.Empty;
        }
    }

    public string ChangeProtocolText
    {
        get => _changeProtocolText;
        set => SetProperty(ref _changeProtocolText, value);
    }

    public bool HasConnectingProblem
    {
        get => _hasConnectingProblem;
        set => SetProperty(ref _hasConnectingProblem, value);
    }

    public bool IsNetworkAvailable
    {
        get => _isNetworkAvailable;
        set => SetProperty(ref _isNetworkAvailable, value);
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (!SetProperty(ref _searchText, value))
                return;

            // IsSearching goes true at once for feedback; UpdateAllServersAsync sets it back to
            // false in its finally block.
            IsSearching = true;
            _searchDebouncer.Debounce(() =>
            {
                // Wait(0) does not block. If a rebuild already holds the semaphore this tick does
                // nothing; that rebuild's finally block sees the text differs from its snapshot
                // and schedules another debounced run, so the newest text is still applied.
                if (_loadingServersSemaphoreSlim.Wait(0)) UpdateAllServersAsync(true);
            });
        }
    }

    public bool IsPopupOpen
    {
        get => _isPopupOpen;
        set => SetProperty(ref _isPopupOpen, value);
    }

    public string? OptimalServerName
    {
        get => _optimalServerName;
        set
        {
            if (SetProperty(ref _optimalServerName, value))
                OnPropertyChanged(nameof(SelectedServerAccessibleName));
        }
    }

    public string SelectedServerAccessibleName
    {
        get
        {
            string serverLabel = Application.Current
                                     .TryFindResource("ServerString")?.ToString()
                                 ?? string.Empty;
            return string.IsNullOrEmpty(OptimalServerName)
                ? serverLabel
                : serverLabel + " " + OptimalServerName;
        }
    }

    public AuthState AuthState
    {
        get => _authState;
        set
        {
            // Auth state gates the Connect button naming
            // (Activate / Connect / Disconnect branch in
            // ConnectButtonAccessibleName) so notify that getter
            // whenever the state mutates.
            if (SetProperty(ref _authState, value))
                OnPropertyChanged(nameof(ConnectButtonAccessibleName));
        }
    }

    public DataSizeUnit ReceivedUnit
    {
        get => _receivedUnit;
        set
        {
            if (SetProperty(ref _receivedUnit, value))
                OnPropertyChanged(nameof(ReceivedAccessibleName));
        }
    }

    public DataSizeUnit SentUnit
    {
        get => _sentUnit;
        set
        {
            if (SetProperty(ref _sentUnit, value))
                OnPropertyChanged(nameof(SentAccessibleName));
        }
    }

    /// <summary>
    /// Combined accessible name for the connection time label.
    /// Concatenates the ConnectionTimeString resource with the ticking
    /// `Status` value.
    /// </summary>
    public string ConnectionTimeAccessibleName
    {
        get
        {
            string label = Application.Current
                               .TryFindResource("ConnectionTimeString")?.ToString()
                           ?? string.Empty;
            return string.IsNullOrEmpty(Status) ? label : label + " " + Status;
        }
    }

    #region Messages

    /// <summary>
    /// Must be called once before the page is used. Until then none of the On... message handlers
    /// run and AuthState keeps its default value.
    /// </summary>
    public void Initialize()
    {
        WeakReferenceMessenger.Default.Register<DisplayedVpnStateChangedMessage>(
            this, OnDisplayedVpnStateChanged);
        WeakReferenceMessenger.Default.Register<ServersLoadedMessage>(
            this, OnServersLoaded);
        WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(
            this, OnLanguageChanged);
        WeakReferenceMessenger.Default.Register<IpReceivedMessage>(
            this, OnIpReceived);
        WeakReferenceMessenger.Default.Register<NetworkAvailabilityChangedMessage>(
            this, OnNetworkAvailabilityChanged);
        WeakReferenceMessenger.Default.Register<TimerTickMessage>(
            this, OnTimerTick);
        WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(
            this, OnAuthStateChanged);
        WeakReferenceMessenger.Default.Register<SettingsChangedMessage>(
            this, OnSettingsChanged);
        WeakReferenceMessenger.Default.Register<RequestRetryAttemptMessage>(
            this, OnRequestRetryAttempt);
        WeakReferenceMessenger.Default.Register<AutoConnectAttemptMessage>(
            this, OnAutoConnectAttempt);

        // A null service state is treated as Register, which selects the Activate button label.
        AuthState = ServiceLocator.AuthService.State ?? AuthState.Register;
    }

    /// <summary>
    /// The property changes and the list clear are marshaled through the synchronization context
    /// provider; the settings work below runs on the calling thread.
    /// </summary>
    private void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
    {
        ProviderLocator.SynchronizationContextProvider.Run(() =>
        {
            AuthState = message.CurrentState;

            if (message.CurrentState == AuthState.Register)
                SearchText = string.Empty;

            if (AuthState == AuthState.Register)
                AllServers.Clear();
        });

        // Restores the last connected server only when the user has just become authorized and the
        // tunnel is idle or going down, so an active connection is never switched here.
        if (message.CurrentState == AuthState.Authorized &&
            ServiceLocator.VpnService.CurrentState is VpnState.NotConnected or VpnState.Disconnecting)
        {
            var lastConnectedServerId = SettingsProvider.Instance.GetSetting<int>(
                "LastConnectedServerId");

            // -1 marks "no server saved". The setting is reset to -1 after a successful restore,
            // which makes the restore a one-time action.
            if (lastConnectedServerId != -1)
            {
                Server? server = _serversService.ServersSource
                    .SelectMany(s => s.Servers)
                    .FirstOrDefault(s => s.Id == lastConnectedServerId);

                if (server is not null)
                {
                    _serversService.SelectServer(server, false, true);

                    WeakReferenceMessenger.Default.Send(
                        new ChangeSettingsMessage(
                            "LastConnectedServerId", -1));
                }
            }
        }

        // Leaving for registration forgets the selected server by resetting its name, country code
        // and id settings.
        if (message.CurrentState == AuthState.Register)
        {
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(
                "SelectedServerName", string.Empty));
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(
                "SelectedServerCountryCode", string.Empty));
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(
                "SelectedServerId", -1));
        }
    }

    /// <summary>
    /// Servers can be null, which is logged as -1. The connection-problem check needs it non-null,
    /// while the list itself is always rebuilt from SupportedServers.
    /// </summary>
    private void OnServersLoaded(object recipient, ServersLoadedMessage message)
    {
        ServiceLocator.Logger.LogInformation($"Servers loaded: {message.Servers?.Count ?? -1}");
        ServiceLocator.Logger.LogInformation($"Servers filtered: {message.SupportedServers.Count}");
        LoadServers(message.SupportedServers);
        if (message.Servers is not null)
            UpdateHasConnectionProblem(message.Servers, message.SupportedServers);
    }

    /// <summary>
    /// A problem exists only when a specific server is chosen (id not -1 and optimal mode off) and
    /// no supported country still lists it among its available servers.
    /// </summary>
    private void UpdateHasConnectionProblem(List<CountryServer> servers, List<CountryServer> supportedServers)
    {
        var selectedServerId = SettingsProvider.Instance.GetSetting<int>(
            "SelectedServerId");

        if (selectedServerId != -1 && !_serversService.IsOptimal)
        {
            var index = supportedServers.FindIndex(
                countryServer => countryServer.AvailableServers.Any(server => server.Id == selectedServerId));

            HasConnectingProblem = index == -1;
        }
        else
        {
            HasConnectingProblem = false;
        }

        if (!HasConnectingProblem)
            return;

        string mismatchMessage =
            Application.Current.TryFindResource("AwareToChangeProtocolString")?.ToString()
            ?? string.Empty;

        if (string.IsNullOrEmpty(mismatchMessage))
            return;

        // The protocol is stored as a byte setting and cast back to the enum.
        VpnProtocol currentProtocol = (VpnProtocol)_settingsProvider.GetSetting<byte>(
            "Protocol");

        // Only OpenVPN UDP and the two WireGuard variants have a display name here. Any other
        // protocol gives an empty value, and ChangeProtocolText becomes empty even though the
        // problem flag stays set.
        string protocolValue = currentProtocol switch
        {
            VpnProtocol.OpenVpnUdp =>
                Application.Current.TryFindResource("ProtocolOvpnUdp")?.ToString() ?? string.Empty,
            VpnProtocol.WireGuardTcp or VpnProtocol.WireGuardUdp =>
                Application.Current.TryFindResource("ProtocolWg")?.ToString() ?? string.Empty,
            _ => string.Empty,
        };

        // The resource is a format string whose {0} receives the protocol name.
        ChangeProtocolText = !string.IsNullOrEmpty(protocolValue)
            ? string.Format(mismatchMessage, protocolValue)
            : string.Empty;
    }

    /// <summary>
    /// Waits up to two seconds for a running rebuild to finish; if the wait times out, this load is
    /// dropped and the previous list stays on screen.
    /// </summary>
    private void LoadServers(List<CountryServer> countryServers)
    {
        if (!_loadingServersSemaphoreSlim.Wait(TimeSpan.FromSeconds(value: 2)))
            return;

        _allCountryServers.Clear();
        if (countryServers.Any())
        {
            ServiceLocator.Logger.LogInformation($"Loading {countryServers.Count} country servers.");
            _allCountryServers.AddRange(countryServers);
            var allServers = _allCountryServers.SelectMany(server => server.Servers)
                .ToList();

            ServiceLocator.Logger.LogInformation($"Updating signal bars for {allServers.Count} servers.");
            foreach (var server in allServers)
                server.UpdateSignalBars();
        }

        // The optimal country is found by matching country codes in the full source list, not only
        // the supported one, and only when that list is non-empty.
        OptimalServer = _serversService.GetCurrentOptimalServer();
        if (OptimalServer is not null && _serversService.ServersSource.Count != 0)
        {
            OptimalCountryServer = _serversService.ServersSource
                .FirstOrDefault(s => s.CountryCode == OptimalServer.CountryCode);
        }

        // Load servers by request
        if (SettingsProvider.Instance.TryGetSetting<List<ServerByRequest>>(
                "ServersByRequest", out var requestServers) &&
            requestServers is { Count: > 0 })
        {
            // Replaced only when the setting exists and holds at least one entry; otherwise the
            // entries kept from the previous load stay.
            _serversByRequest.Clear();
            _serversByRequest.AddRange(requestServers);
        }

        // Pruning runs after _allCountryServers is refilled, so country codes from this load
        // decide which request entries are removed.
        CheckRequestServers();
        // Not awaited, so the semaphore acquired above is released by the rebuild when it
        // finishes. The search filter applies only when the search box has text.
        UpdateAllServersAsync(!string.IsNullOrWhiteSpace(SearchText));
        OptimalServerName = _serversService.GetCurrentServerName();
    }

    /// <summary>
    /// Checks run in a fixed order: throttle, disconnect if active, authorization, network,
    /// L2TP/PPTP password, then server availability; each early return ends the click.
    /// </summary>
    private async Task ConnectExecuteAsync()
    {
        // Any click within two seconds of the previous accepted one is ignored, including a
        // disconnect click.
        if (DateTimeOffset.Now < _nextConnectinDateTime) return;

        _nextConnectinDateTime = DateTimeOffset.Now.AddSeconds(2);

        // A click while connecting, connected or disconnecting disconnects. An auto-protocol cycle
        // is cancelled first so it does not reconnect.
        if (CurrentVpnState is VpnState.Disconnecting or VpnState.Connected or VpnState.Connecting)
        {
            ServiceLocator.AutoProtocolConnectService.Cancel();
            _vpnService.DisconnectByUser();

            ServiceLocator.Logger.LogInformation("Disconnected VPN.");
            return;
        }

        if (ServiceLocator.AuthService.State != AuthState.Authorized)
        {
            ServiceLocator.AuthService.SetState(AuthState.Register);
            WeakReferenceMessenger.Default.Send(new NavigateToMessage(PagesEnum.AuthorizationPage,
                NavigationKeys.RegisterPage, true));

            ServiceLocator.Logger.LogInformation("Navigated to AuthPage.");
            return;
        }

        if (ProviderLocator.NetworkProvider.NetworkStatus is not NetworkStatus.Online)
        {
            WeakReferenceMessenger.Default.Send(
                new ShowNotificationMessage("No internet connection",
                    NotificationType.Warning));

            ServiceLocator.Logger.LogInformation("No internet connection.");
            return;
        }

        var protocol = (VpnProtocol)SettingsProvider.Instance.GetSetting<byte>(
            "Protocol");

        // Despite its name, true means "go ahead"; it becomes false only when the password dialog
        // is not accepted. The server check below still runs either way.
        var failConnect = true;

        if (protocol is VpnProtocol.L2Tp or VpnProtocol.Pptp)
        {
            string? password = _settingsProvider.GetSetting<string>(
                "L2TpPptpPassword");

            // A password made only of the masking character counts as missing, so the dialog opens
            // with the stored value.
            if (string.IsNullOrEmpty(password) || password.All(c => c == PasswordSymbol))
            {
                var result = await DialogLocator.L2TpPptpPasswordDialog.ShowAsync(password);
                if (result.OperationResult == OperationResult.Accepted)
                {
                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(
                        "L2TpPptpPassword", result.Parameter));
                }
                else
                {
                    failConnect = false;
                }
            }
        }

        // True means the saved server was missing and a replacement was chosen and announced; in
        // that case this click does not connect, and the user connects again with the new server.
        if (await CheckExistsServerAsync() == false)
        {
            var serversService = ServiceLocator.ServersService;
            // Recomputed here because the supported list may have changed since the last
            // ServersLoadedMessage; a selected server that is still missing blocks the connection.
            UpdateHasConnectionProblem(serversService.ServersSource, serversService.SupportedServers);

            if (failConnect && !HasConnectingProblem)
            {
                ServiceLocator.Logger.LogInformation("Connecting to VPN.");
                // Both connections start with Task.Run and are not awaited, so the command
                // finishes before the tunnel is up; progress comes back through
                // DisplayedVpnStateChangedMessage.
                if (protocol == VpnProtocol.Auto)
                    Task.Run(async () => await ServiceLocator.AutoProtocolConnectService.ConnectAutoAsync(_serversService.GetCurrentServer()));
                else
                    Task.Run(async () => await _vpnService.ConnectAsync(_serversService.GetCurrentServer()));
            }
        }
    }

    /// <summary>
    /// Returns true only when a replacement server was selected and the notice dialog was shown.
    /// Optimal mode, no saved id, an empty supported list, a server that still exists, or no
    /// replacement found all return false.
    /// </summary>
    private async Task<bool> CheckExistsServerAsync()
    {
        var savedId = SettingsProvider.Instance.GetSetting<int>(
            "SelectedServerId");

        // In optimal mode the saved id is not checked at all, since the optimal pick is resolved
        // elsewhere.
        if (savedId == -1 || _serversService.IsOptimal)
            return false;

        List<CountryServer> allServers = _serversService.SupportedServers.ToList();
        if (allServers.Count == 0)
        {
            ServiceLocator.Logger.LogInformation(
                $"Server {savedId} not checked: the supported server list is empty.");
            return false;
        }

        var exists = allServers.Exists(
            country => country.AvailableServers.Any(server => server.Id == savedId));

        if (!exists)
        {
            var savedCountryCode = SettingsProvider.Instance.GetSetting<string?>(
                "SelectedServerCountryCode");
            // The fallback order is: first available server of the saved country (ordinal code
            // match), else the current optimal server. Example: a saved server in a country that
            // still has servers is replaced by that country's first one.
            var sameCountry = allServers.FirstOrDefault(
                c => c.CountryCode?.Equals(savedCountryCode, StringComparison.Ordinal) == true);
            var isSameCountrySelect = sameCountry?.AvailableServers.FirstOrDefault() is not null;
            var serverForSelect = sameCountry?.AvailableServers.FirstOrDefault()
                                  ?? _serversService.GetCurrentOptimalServer();

            if (serverForSelect is not null)
            {
                var currentServerName = SettingsProvider.Instance
                    .GetSetting<string>("SelectedServerName");

                // The second argument is true only when falling back to the optimal server, the
                // same value ConnectToOptimalServerExecute passes.
                _serversService.SelectServer(serverForSelect, !isSameCountrySelect, false);

                // The old name is read before SelectServer and the new one after it, so the
                // message reports "old replaced with new"; the built-in English text is used only
                // when the resource is missing.
                var messageFormat = Application.Current.TryFindResource("UnavailableServerChangedString")?.ToString()
                                   ?? "Server {0} is no longer available, it has been automatically replaced with {1}";

                var newServerName = _serversService.GetCurrentServerName();

                var text = string.Format(messageFormat, currentServerName, newServerName);

                await DialogLocator.AttentionDialog.ShowAsync(new CustomDialogParams
                {
                    Title = Application.Current.TryFindResource("AttentionString")?.ToString()
                            ?? "Attention",
                    Description = text,
                    PrimaryButtonText = Application.Current.TryFindResource("OkString")?.ToString()
                                        ?? "OK",
                });

                OptimalServerName = newServerName;
                return true;
            }
            else
            {
                ServiceLocator.Logger.LogInformation(
                    $"Server {savedId} is unavailable and no replacement was found.");
            }
            return false;
        }
        return false;
    }

    /// <summary>
    /// Wait(0) ignores the click while a rebuild is running; otherwise the semaphore is taken here
    /// and released by UpdateAllServersAsync.
    /// </summary>
    private void FilterAlphabeticServersExecute()
    {
        if (!_loadingServersSemaphoreSlim.Wait(0))
            return;

        // Click cycle: Optimal goes to Alphabetical ascending, then descending, then None, which
        // the check below turns back into Optimal. The next click from Optimal starts again at
        // ascending.
        if (SortType == ServersListSortType.Optimal)
        {
            SortOrder = SortOrder.Ascending;
            SortType = ServersListSortType.Alphabetical;
        }
        else
        {
            SortOrder = SortOrder switch
            {
                SortOrder.Ascending => SortOrder.Descending,
                SortOrder.Descending => SortOrder.None,
                _ => SortOrder.Ascending
            };
        }

        // Example: from Alphabetical descending, the switch gives None, so SortType returns to
        // Optimal and SortOrder stays None until the next click.
        if (SortOrder == SortOrder.None && SortType == ServersListSortType.Alphabetical)
            SortType = ServersListSortType.Optimal;
        
        UpdateAllServersAsync(true);
    }

    /// <summary>
    /// The CommunityToolkit source generator exposes this method as a RequestServerCommand property
    /// for binding.
    /// </summary>
    [RelayCommand]
    private async Task RequestServerAsync(object parameter)
    {
        var requestHeaderText = Application.Current.TryFindResource("ModalServerRequestHeader")?.ToString()
        ?? string.Empty;
        var requestFormText = Application.Current.TryFindResource("ServerRequestBtn")?.ToString()
        ?? string.Empty;

        // The dialog opens only for a ServerByRequest parameter and only when both format
        // resources are found; each format receives the country name as {0}.
        if (parameter is ServerByRequest s && !string.IsNullOrEmpty(requestHeaderText) && !string.IsNullOrEmpty(requestFormText))

            await DialogLocator.ServerRequestDialog.ShowAsync(new ServerByRequestDialogParams
            {
                ServerByRequest = s,
                CountrySupportText = string.Format(requestHeaderText, s.CountryName),
                ServerRequestText = string.Format(requestFormText, s.CountryName)
            });
    }

    /// <summary>
    /// A resolved address is shown as country and IP with a middle dot; the accessible name spells
    /// out the IP label instead.
    /// </summary>
    private void OnIpReceived(object sender, IpReceivedMessage message)
    {
        _lastReceivedState = message.State;
        IsLocationResolved = message.State == IpReceivedState.Received;

        if (IsLocationResolved)
        {
            var ipLabel = Application.Current.TryFindResource("IPAdressString")?.ToString()
                          ?? string.Empty;
            LocationAccessibleName =
                $"{message.CountryName}, {ipLabel} {message.IpAddress}";

            LocationIp = $"{message.CountryName} · {message.IpAddress}";
        }
        else
        {
            // Any state other than Received or InProgress shows the unavailable text; "..." is
            // used when a resource is missing.
            LocationIp = message.State switch
            {
                IpReceivedState.InProgress => Application.Current.Resources["IpCheckProgress"]?.ToString()
                                              ?? "...",
                _ => Application.Current.Resources[
                         "IpUnavailable"]?.ToString()
                     ?? "...",
            };

            LocationAccessibleName = LocationIp;
        }
    }

    /// <summary>
    /// The whole handler runs through the synchronization context provider. States other than
    /// Connected and NotConnected only update CurrentVpnState and the selected-server name.
    /// </summary>
    private void OnDisplayedVpnStateChanged(object recipient, DisplayedVpnStateChangedMessage message)
    {
        ProviderLocator.SynchronizationContextProvider.Run(async () =>
        {
            CurrentVpnState = message.NewState;

            if (CurrentVpnState is VpnState.Connected)
            {
                // Records the server the tunnel uses; the optimal pinning and the icon lookup
                // below rely on it.
                ConnectedServer = _vpnService.CurrentServer;
                _ = Task.Run(async () => await _ipService.RefreshInfoAsync(force: false));

                // Keep the optimal server in line with the server the
                // tunnel is actually connected to.
                if (_serversService.IsOptimal && ConnectedServer?.Id is int connectedId)
                {
                    Server? current = _serversService.GetCurrentOptimalServer();
                    if (current?.Id != connectedId)
                    {
                        try
                        {
                            _serversService.KeepOptimalServer(ConnectedServer);
                            OptimalServer = _serversService.GetCurrentOptimalServer();
                            OptimalCountryServer = _serversService.ServersSource
                                .FirstOrDefault(s => s.CountryCode == OptimalServer?.CountryCode);
                        }
                        catch (Exception ex)
                        {
                            ServiceLocator.Logger.LogError(
                                $"Keeping server {connectedId} as the optimal pick failed: {ex.Message}");
                        }
                    }
                }

                // The icon comes from the loaded country that contains the current server's id; if
                // none matches, an empty DrawingImage clears the icon.
                SelectedCountryIconPath =
                    _allCountryServers.FirstOrDefault(
                        country => country.Servers.Any(
                            server => server.Id == _serversService.GetCurrentServer()?.Id))
                        ?.IconPath ?? new DrawingImage();
            }

            if (CurrentVpnState is VpnState.NotConnected)
            {
                Received = string.Empty;
                Sent = string.Empty;

                _ = Task.Run(async () => await _ipService.RefreshInfoAsync(force: false));

                // Skip the optimal-server refresh while the auto-protocol
                // service is connecting.
                if (!ServiceLocator.AutoProtocolConnectService.IsAutoConnecting)
                {
                    try
                    {
                        _serversService.RefreshOptimalServer();
                        OptimalServer = _serversService.GetCurrentOptimalServer();
                        OptimalCountryServer = _serversService.ServersSource
                            .FirstOrDefault(s => s.CountryCode == OptimalServer?.CountryCode);
                    }
                    catch (Exception ex)
                    {
                        ServiceLocator.Logger.LogError(
                            $"Refreshing the optimal server after disconnect failed: {ex.Message}");
                    }
                }
            }

            // Runs for every state, so the displayed name follows any optimal refresh or pinning
            // done above.
            OptimalServerName = _serversService.GetCurrentServerName();
        });
    }

    /// <summary>
    /// Acts only when an auto-protocol cycle has finished with its attempt counter at zero or below
    /// and the tunnel is idle; it then recomputes the optimal server and its name.
    /// </summary>
    private void OnAutoConnectAttempt(object recipient, AutoConnectAttemptMessage message)
    {
        if (!message.IsFinished || message.CurrentAttempt > 0 ||
            _vpnService.CurrentState != VpnState.NotConnected)
            return;

        ProviderLocator.SynchronizationContextProvider.Post(() =>
        {
            try
            {
                _serversService.RefreshOptimalServer();

                OptimalServer = _serversService.GetCurrentOptimalServer();
                OptimalCountryServer = _serversService.ServersSource
                    .FirstOrDefault(s => s.CountryCode == OptimalServer?.CountryCode);

                OptimalServerName = _serversService.GetCurrentServerName();
            }
            catch (Exception ex)
            {
                ServiceLocator.Logger.LogError(
                    "Refreshing the optimal server after the Auto cycle failed: " + ex.Message);
            }
        });
    }

    private List<ServerByRequest> GetFilteredRequestServers()
    {
        return GetFilteredRequestServers(SearchText, _sortOrder);
    }

    private List<ServerByRequest> GetFilteredRequestServers(string searchText, SortOrder sortOrder)
    {
        var filteredServers = _serversByRequest;

        // Apply search filter
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            filteredServers = [.. filteredServers
                .Where(s => s.CountryName.Contains(searchText, StringComparison.CurrentCultureIgnoreCase))];
        }

        // Apply sorting
        filteredServers = sortOrder switch
        {
            SortOrder.Ascending => [.. filteredServers.OrderBy(s => s.CountryName)],
            SortOrder.Descending => [.. filteredServers.OrderByDescending(s => s.CountryName)],
            _ => filteredServers
        };

        return filteredServers;
    }

    /// <summary>
    /// Callers must hold _loadingServersSemaphoreSlim, which the finally block releases. needFilter
    /// false skips the country search filter even when text is present; request entries are still
    /// filtered by the text.
    /// </summary>
    private async Task UpdateAllServersAsync(bool needFilter)
    {
        // Search text, sort order and sort type are captured once. Every later "SearchText.Trim()
        // != searchText" check abandons the rebuild when the user has typed since, leaving the
        // follow-up run to the finally block.
        var searchText = SearchText.Trim();
        var currentSortOrder = SortOrder;
        var currentSortType = SortType;

        var authState = ServiceLocator.AuthService.State;
        // CodeCheck counts as authorized here, so an empty list can be flagged while the code is
        // still being checked.
        var isAuthorized = authState is
            AuthState.Authorized or
            AuthState.CodeCheck;

        try
        {
            var serversByRequest = _serversByRequest.ToList();

            List<ServerByRequest>? filteredRequestServers = null;
            AdditionalServers? additionalServers = null;

            // With nothing loaded and no request entries, the list is cleared. When authorized and
            // not searching, IsServerListEmpty is set and the optimal pair is cleared.
            if (_allCountryServers.Count == 0 && _serversByRequest.Count == 0)
            {
                filteredRequestServers = FilterRequestServers(
                    serversByRequest,
                    searchText,
                    currentSortOrder);

                additionalServers = new AdditionalServers();
                if (filteredRequestServers.Count > 0)
                {
                    foreach (ServerByRequest serverByRequest in filteredRequestServers)
                        additionalServers.Servers.Add(serverByRequest);
                }

                if (SearchText.Trim() != searchText)
                    return;

                ProviderLocator.SynchronizationContextProvider.Run(() =>
                {
                    IsSearchMode = !string.IsNullOrWhiteSpace(searchText);
                    AllServers.Clear();

                    IsServerListEmpty =
                        isAuthorized &&
                        string.IsNullOrEmpty(searchText);

                    if (IsServerListEmpty)
                        ClearOptimalServers();

                    if (additionalServers.Servers.Count > 0)
                        AllServers.Add(additionalServers);
                });

                return;
            }

            var allCountryServers = _allCountryServers.ToList();
            if (SearchText.Trim() != searchText)
                return;

            var filteredServers = new List<BaseServer>();
            // Country filtering is delegated to the servers provider; without filtering, every
            // loaded country goes to sorting.
            if (needFilter && !string.IsNullOrWhiteSpace(searchText))
            {
                filteredServers.AddRange(ProviderLocator.ServersProvider.FilterCountryServers(allCountryServers, searchText));
            }
            else
            {
                filteredServers.AddRange(allCountryServers);
            }

            // Sorting also goes through the provider, which gets both the order and the type, so
            // Optimal sorting is handled there.
            filteredServers = ProviderLocator.ServersProvider
                .SortCountryServers(filteredServers, currentSortOrder, currentSortType);

            filteredRequestServers = FilterRequestServers(
                serversByRequest,
                searchText,
                currentSortOrder);

            additionalServers = new AdditionalServers();
            if (filteredRequestServers.Count > 0)
            {
                foreach (ServerByRequest serverByRequest in filteredRequestServers)
                    additionalServers.Servers.Add(serverByRequest);
            }

            if (SearchText.Trim() != searchText)
                return;

            ProviderLocator.SynchronizationContextProvider.Run(() =>
            {
                IsSearchMode = !string.IsNullOrWhiteSpace(searchText);
                AllServers.Clear();
            });

            // The request group is appended after sorting, so it always ends the list, and only
            // when there is no search.
            if (string.IsNullOrWhiteSpace(searchText) && additionalServers.Servers.Count > 0)
                filteredServers.Add(additionalServers);

            if (SearchText.Trim() != searchText)
                return;

            // Completed in the finally of the posted work, so the await below, and with it the
            // semaphore release, waits until every batch has been added.
            // RunContinuationsAsynchronously keeps that continuation from running inline inside
            // TrySetResult.
            var batchesDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            ProviderLocator.SynchronizationContextProvider.Run(async () =>
            {
                try
                {
                    IsServerListEmpty = isAuthorized && string.IsNullOrEmpty(searchText) &&
                                        filteredServers.Count == 0;

                    if (IsServerListEmpty)
                        ClearOptimalServers();
                    else
                        UpdateOptimalServerIfNeeded();

                    await AddServersInBatchesAsync(filteredServers, searchText);
                }
                finally
                {
                    batchesDone.TrySetResult();
                }
            });
            // Without this wait the finally block would release the semaphore while items were
            // still being added, and a second rebuild could clear AllServers mid-insert.
            await batchesDone.Task;
        }
        finally
        {
            _isUpdatingServers = false;
            // Released on every path, including the stale-search early returns.
            _loadingServersSemaphoreSlim.Release();

            ProviderLocator.SynchronizationContextProvider.Run(() => IsSearching = false);

            // The comparison ignores case, so a change that only alters letter case does not
            // schedule a follow-up rebuild.
            if ((SearchText.Trim().Equals(searchText, StringComparison.InvariantCultureIgnoreCase) is false))
            {
                _searchDebouncer.Debounce(() =>
                {
                    if (_loadingServersSemaphoreSlim.Wait(0)) UpdateAllServersAsync(true);
                });
            }
        }
    }

    /// <summary>
    /// Adds items ten at a time with a 50 ms pause between batches. Example: 25 servers give
    /// batches of 10, 10 and 5 with two pauses. A search change stops it before the next batch.
    /// </summary>
    private async Task AddServersInBatchesAsync(List<BaseServer> servers, string originalSearchText)
    {
        var batchSize = 10;

        for (int i = 0; i < servers.Count; i += batchSize)
        {
            // Check if search text has changed during processing
            if (SearchText.Trim() != originalSearchText)
                return; // Exit if search changed

            var currentBatch = Math.Min(batchSize, servers.Count - i);

            for (int j = 0; j < currentBatch; j++)
            {
                var server = servers[i + j];

                if (server is CountryServer countryServer)
                    countryServer.RefreshFilteredServers();

                // Highlighting uses the live SearchText, whose trimmed form equals originalSearchText
                // here because of the check at the top of the batch.
                if (server is Server baseServer)
                    baseServer.HighlightText =
                        ServiceLocator.TextService.GetHighlightedSegments(baseServer?.Name, SearchText);


                AllServers.Add(server);
            }

            // No pause after the last batch, so the caller continues as soon as the final item is
            // added.
            if (i + batchSize < servers.Count)
            {
                await Task.Delay(50);
            }
        }
    }

    // Helper method to filter request servers
    private static List<ServerByRequest> FilterRequestServers(
        List<ServerByRequest> servers,
        string searchText,
        SortOrder sortOrder)
    {
        // Returns a new list: the case-insensitive country-name filter applies only to non-blank
        // text, and SortOrder.None keeps the stored order.
        IEnumerable<ServerByRequest> filtered = servers;

        // Apply search filter
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            filtered = filtered.Where(s =>
                s.CountryName.Contains(searchText, StringComparison.CurrentCultureIgnoreCase));
        }

        // Apply sorting
        filtered = sortOrder switch
        {
            SortOrder.Ascending => filtered.OrderBy(s => s.CountryName),
            SortOrder.Descending => filtered.OrderByDescending(s => s.CountryName),
            _ => filtered
        };

        return [.. filtered];
    }

    private void ClearOptimalServers()
    {
        OptimalServer = null;
        OptimalCountryServer = null;
    }

    /// <summary>
    /// Called during a rebuild on the synchronization context. It refreshes the optimal pair only
    /// when needed and then updates highlighting and visibility for the current search.
    /// </summary>
    private void UpdateOptimalServerIfNeeded()
    {
        // Only refresh when the cached optimal is no longer part of the
        // supported set.
        bool needRefresh = OptimalServer is null ||
                           !_serversService.SupportedServers.Exists(
                               cs => cs.AvailableServers.Contains(OptimalServer));

        if (needRefresh)
        {
            _serversService.RefreshOptimalServer();
            OptimalServer = _serversService.GetCurrentOptimalServer();
            OptimalCountryServer = _serversService.ServersSource
                .FirstOrDefault(s => s.CountryCode == OptimalServer?.CountryCode);
        }

        // When either part is still null after a refresh, IsOptimalServerVisible keeps the value
        // the OptimalServer setter gave it.
        if (OptimalServer is null || OptimalCountryServer is null)
            return;

        // Apply highlighting
        if (!needRefresh)
        {
            // Only the unchanged case needs this, because after a refresh the property setters
            // have already applied highlighting on assignment.
            OptimalServer.HighlightText =
                ServiceLocator.TextService.GetHighlightedSegments(OptimalServer?.Name, SearchText);

            OptimalCountryServer.HighlightText =
                ServiceLocator.TextService.GetHighlightedSegments(OptimalCountryServer?.CountryName, SearchText);
        }

        // Check visibility
        IsOptimalServerVisible = OptimalServer is not null &&
                                 ProviderLocator.ServersProvider.IsServerMatch(SearchText, OptimalServer);
    }

    /// <summary>
    /// Removes request entries for countries already available. Loaded country codes are preferred;
    /// names in ServersAdded are used only when no country servers are loaded.
    /// </summary>
    public void CheckRequestServers()
    {
        // Remove request entries whose country is now supplied.
        if (_allCountryServers is { Count: > 0 })
        {
            // Codes are compared ordinally and blank codes are skipped on both sides, so an entry
            // without a code is never removed by this branch.
            var allCodes = _allCountryServers
                .Where(s => !string.IsNullOrWhiteSpace(s.CountryCode))
                .Select(s => s.CountryCode)
                .ToHashSet(StringComparer.Ordinal);

            // ToList materializes the matches first, so removing from _serversByRequest does not
            // change the sequence being enumerated.
            foreach (var entry in _serversByRequest
                .Where(s => !string.IsNullOrWhiteSpace(s.CountryCode) && allCodes.Contains(s.CountryCode))
                .ToList())
            {
                _serversByRequest.Remove(entry);
            }
            return;
        }

        // Otherwise fall back to the names of the added servers.
        if (ServersAdded is { Count: > 0 })
        {
            // Uses the default string comparer, so names must match exactly, including case.
            var nameSet = ServersAdded.Where(n => !string.IsNullOrWhiteSpace(n)).ToHashSet();
            foreach (var entry in _serversByRequest
                .Where(s => !string.IsNullOrWhiteSpace(s.CountryName) && nameSet.Contains(s.CountryName))
                .ToList())
            {
                _serversByRequest.Remove(entry);
            }
        }
    }

    #endregion

    #region Parsing

    /// <summary>
    /// Text and unit are set separately; each setter raises its accessible-name change, so the name
    /// is rebuilt after each of the two updates.
    /// </summary>
    private void OnBytesReceived(object? sender, BytesResponseEventArgs e)
    {
        var (receivedText, receivedUnit) = ConvertBytesToString(e.Received);
        var (sentText, sentUnit) = ConvertBytesToString(e.Sent);

        Received = receivedText;
        ReceivedUnit = receivedUnit;

        Sent = sentText;
        SentUnit = sentUnit;
    }

    /// <summary>
    /// Picks the largest binary unit that the value reaches; anything below 1 GB is shown in MB.
    /// Example: 1,572,864 bytes gives "1.5" MB and 524,288 gives "0.5" MB. "F1" keeps one decimal
    /// in the current culture's format.
    /// </summary>
    private (string value, DataSizeUnit unit) ConvertBytesToString(long bytes)
    {
        double size;
        DataSizeUnit unit;
        if (bytes >= 1099511627776) // 1 TB = 1024^4 bytes
        {
            size = (double)bytes / 1099511627776;
            unit = DataSizeUnit.Terabytes;
        }
        else if (bytes >= 1073741824) // 1 GB = 1024^3 bytes
        {
            size = (double)bytes / 1073741824;
            unit = DataSizeUnit.Gigabytes;
        }
        else
        {
            size = (double)bytes / 1048576; // 1 MB = 1024^2 bytes
            unit = DataSizeUnit.Megabytes;
        }

        return (size.ToString("F1"), unit);
    }

    #endregion

    /// <summary>
    /// Localized names are recomputed on the cached optimal server, every loaded country and every
    /// request entry, then the selected name is refreshed.
    /// </summary>
    private void OnLanguageChanged(object recipient, LanguageChangedMessage message)
    {
        OptimalServer?.UpdateName();

        foreach (var countryServer in _allCountryServers)
            countryServer.OnLanguageChanged();

        foreach (var serverByRequest in _serversByRequest)
            serverByRequest.OnLanguageChanged();

        OptimalServerName = _serversService.GetCurrentServerName();

        // The accessible names compose the resolved unit string (Mb / Gb / Tb)
        // at read time, so any language switch has to re-notify both
        // PropertyChanged events; otherwise Narrator keeps announcing
        // the unit tail from the previously resolved language.
        OnPropertyChanged(nameof(ReceivedAccessibleName));
        OnPropertyChanged(nameof(SentAccessibleName));
        // Writes the newly localized name back to the "SelectedServerName" setting.
        WeakReferenceMessenger.Default.Send(
            new ChangeSettingsMessage("SelectedServerName", OptimalServerName));
    }

    private void OnNetworkAvailabilityChanged(object recipient, NetworkAvailabilityChangedMessage message)
    {
        IsNetworkAvailable = message.NetworkStatus is NetworkStatus.Online;
    }

    /// <summary>
    /// Clears only the problem flag; ChangeProtocolText keeps its last value.
    /// </summary>
    private void CloseExecute()
    {
        HasConnectingProblem = false;
    }

    private void OnTimerTick(object recipient, TimerTickMessage message)
    {
        // Ticks during connecting or disconnecting leave the previous Status in place.
        if (_vpnService.CurrentState is not (VpnState.Connected or VpnState.NotConnected))
            return;

        // MinValue means no connection start time has been recorded, so the tick is ignored.
        if (message.VpnConnectedTime == DateTimeOffset.MinValue)
            return;

        var connectionTime = DateTimeOffset.Now - message.VpnConnectedTime;
        // Hours come from TotalHours, so they keep growing past a day: 26 h 5 min 3 s shows as
        // "26:05:03". When not connected, Status is cleared.
        Status = _vpnService.CurrentState == VpnState.Connected
            ? $"{(int)connectionTime.TotalHours:D2}:{connectionTime.Minutes:D2}:{connectionTime.Seconds:D2}"
            : string.Empty;
    }

    /// <summary>
    /// Does the same as the unauthorized path of the Connect command, except that it opens the
    /// sign-in page.
    /// </summary>
    private void SignInExecute()
    {
        ServiceLocator.AuthService.SetState(AuthState.Register);
        WeakReferenceMessenger.Default.Send(new NavigateToMessage(PagesEnum.SignInPage, NavigationKeys.RegisterPage, true));
    }

    /// <summary>
    /// Reacts only to changes of "SelectedServerId" and mirrors the server's name and country code
    /// into their own settings.
    /// </summary>
    private void OnSettingsChanged(object recipient, SettingsChangedMessage message)
    {
        if (!message.Key.Equals("SelectedServerId", StringComparison.Ordinal))
            return;

        OptimalServerName = _serversService.GetCurrentServerName();
        WeakReferenceMessenger.Default.Send(
            new ChangeSettingsMessage("SelectedServerName", OptimalServerName));
        WeakReferenceMessenger.Default.Send(
            new ChangeSettingsMessage("SelectedServerCountryCode",
                _serversService.GetCurrentServer()?.CountryCode ?? string.Empty));
    }

    /// <summary>
    /// Shown only for IP-info retries from the second attempt on, and only when the message asks to
    /// be shown; the in-progress text gets the formatted attempt appended.
    /// </summary>
    private void OnRequestRetryAttempt(object recipient, RequestRetryAttemptMessage message)
    {
        if (!message.NeedShow || message.Attempt <= 1)
            return;

        if (message.RequestRetryType != RequestRetryType.IpInfo)
            return;

        IsLocationResolved = false;
        LocationIp = (Application.Current.Resources["IpCheckProgress"]?.ToString() ?? "...")
                     + " " + message.FormatAttempt();
        LocationAccessibleName = LocationIp;
    }

    #region Commands

    public IRelayCommand ConnectFromListCommand { get; }
    public IRelayCommand ConnectToOptimalServerCommand { get; }
    public IRelayCommand NavigateToGeneralPageCommand { get; }
    public bool IsServerListEmpty
    {
        get => _isServerListEmpty;
        set => SetProperty(ref _isServerListEmpty, value);
    }
    /// <summary>
    /// The assignment is not tied to SetProperty's result, so highlighting for the current search
    /// is reapplied even when the same instance is set again.
    /// </summary>
    public CountryServer? OptimalCountryServer
    {
        get => _optimalCountryServer;
        set
        {
            SetProperty(ref _optimalCountryServer, value);

            if (value != null)
            {
                value.HighlightText = ServiceLocator.TextService.GetHighlightedSegments(value.CountryName, SearchText);
            }
        }
    }
    /// <summary>
    /// Visibility is recomputed only when the instance changes, and then from the supported set.
    /// Highlighting runs on every non-null assignment, like OptimalCountryServer.
    /// </summary>
    public Server? OptimalServer
    {
        get => _optimalServer;
        set
        {
            if (SetProperty(ref _optimalServer, value))
                IsOptimalServerVisible = _optimalServer is not null &&
                                         _serversService.SupportedServers.Any(countryServer =>
                                             countryServer.AvailableServers.Contains(_optimalServer));
            if (value != null)
                value.HighlightText = ServiceLocator.TextService.GetHighlightedSegments(value.Name, SearchText);
        }
    }

    private CountryServer? _optimalCountryServer;
    private Server? _connectedServer;
    private Server? _optimalServer;
    private bool _isOptimalServerVisible;
    private bool _isServerListEmpty;
    /// <summary>
    /// Earliest moment ConnectExecuteAsync accepts another click; each accepted click sets it two
    /// seconds ahead.
    /// </summary>
    private DateTimeOffset _nextConnectinDateTime;

    public Server? ConnectedServer
    {
        get => _connectedServer;
        set => SetProperty(ref _connectedServer, value);
    }
    public bool IsOptimalServerVisible
    {
        get => _isOptimalServerVisible;
        set => SetProperty(ref _isOptimalServerVisible, value);
    }
    /// <summary>
    /// A null server is passed through to SelectServer unchanged.
    /// </summary>
    private void ConnectFromListExecute(Server? server)
    {
        _serversService.SelectServer(server, false, true);
    }

    private void ConnectToOptimalServerExecute()
    {
        // A stable connection already on the optimal server (not disconnecting, not broken, not
        // changing server) selects it with the third argument false and refreshes the displayed
        // name. Every other case passes true.
        if (_vpnService.CurrentState == VpnState.Connected &&
            _vpnService.DisplayedVpnState != VpnState.Disconnecting &&
            !_vpnService.IsConnectionBroken &&
            !_vpnService.IsChangingServer &&
            OptimalServer?.Id is int optimalId &&
            optimalId == _vpnService.CurrentServer?.Id)
        {
            _serversService.SelectServer(OptimalServer, true, false);
            OptimalServerName = _serversService.GetCurrentServerName();
        }
        else
        {
            _serversService.SelectServer(OptimalServer, true, true);
        }
    }

    /// <summary>
    /// Two navigation messages are sent back to back, first to the home page of the main page, then
    /// to the protocol item of the settings page.
    /// </summary>
    private void NavigateToGeneralPageExecute()
    {
        WeakReferenceMessenger.Default.Send(new NavigateToMessage(PagesEnum.MainPage, NavigationKeys.HomePage));
        WeakReferenceMessenger.Default.Send(new NavigateToMessage(PagesEnum.SettingsPage, NavigationKeys.ProtocolItem));
    }
    #endregion
}
