/*
 * Drives the server list page. It keeps the loaded country servers and the locations that can be
 * requested, builds the displayed AllServers list from them with the current search and sort, and
 * runs the connect/disconnect button, traffic counters, connection timer and location line. Data
 * arrives through the messenger handlers registered in Initialize and through the VPN service's
 * BytesReceived event. LoadServers, the search box and the sort button all lead into
 * UpdateAllServersAsync, guarded by _loadingServersSemaphoreSlim: each caller takes it with a
 * non-blocking Wait(0), and UpdateAllServersAsync releases it in its finally block. The selected
 * server lives in settings keys such as SelectedServerId, where -1 means nothing is selected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Dialogs;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Settings;
using VpnManager.Abstracts;
using VpnManager.Abstracts.Entities;
using Constants = beltetro.ellaLin.Models.Constants;
using Enums = beltetro.ellaLin.Models.Enums;
using SortOrder = System.Windows.Forms.SortOrder;

namespace beltetro.ellaLin.ViewModels.ServersPage
{
    public partial class ServersViewModel : ObservableObject
    {
        /// <summary>
        /// Character code compared against every character of the saved L2TP/PPTP password in
        /// ConnectExecuteAsync. A password made only of this character counts as not entered, the
        /// same as an empty one.
        /// </summary>
        private const int PasswordSymbol = 42;
        /// <summary>
        /// Threshold for the rounded GetRamGbCount result in the constructor. At or below it,
        /// single-frame display is switched on.
        /// </summary>
        private const int MinimumRamCount = 16;

        private readonly IVpnService _vpnService = ServiceLocator.VpnService;
        private readonly IServersService _serversService = ServiceLocator.ServersService;
        private readonly SettingsProvider _settingsProvider = SettingsProvider.Instance;
        private readonly IpService _ipService = ServiceLocator.IpService;
        /// <summary>
        /// Country servers from the last accepted ServersLoadedMessage. This is the source that
        /// UpdateAllServersAsync filters, sorts and shows.
        /// </summary>
        private readonly List<CountryServer> _allCountryServers = [];
        /// <summary>
        /// Locations the user can request. They are filled from the ServersByRequest setting in
        /// LoadServers and pruned by CheckRequestServers once a country has real servers.
        /// </summary>
        private readonly List<ServerByRequest> _serversByRequest = [];
        private readonly Debouncer _searchDebouncer = new(500);

        /// <summary>
        /// Country names that CheckRequestServers checks only when no country servers are loaded.
        /// </summary>
        public List<string> ServersAdded { get; } = [];
        /// <summary>
        /// The bound list. It holds CountryServer items plus, when there is no search text, one
        /// AdditionalServers group with the requestable locations at the end.
        /// </summary>
        public ObservableCollection<BaseServer> AllServers { get; } = [];

        private string _searchText = string.Empty;
        private string _changeProtocolText = string.Empty;
        private string _locationIp = string.Empty;
        private string _received = string.Empty;
        private string _sent = string.Empty;
        private string _status = string.Empty;

        private SortOrder _sortOrder;
        private ServersListSortType _sortType;

        private VpnState _currentVpnState;

        private DrawingImage? _selectedCountryIconPath;

        private bool _isSearchMode, _isSearching, _isPopupOpen, _isNetworkAvailable, _hasConnectingProblem, _isUpdatingServers;

        /// <summary>
        /// Earliest moment at which ConnectExecuteAsync accepts another click.
        /// </summary>
        private DateTimeOffset _nextConnectinDateTime;
        private bool _displaySingleFrame;
        private IpReceivedState _lastReceivedState;

        /// <summary>
        /// Initial count 1, used as a non-blocking gate: callers take it with Wait(0) and give up
        /// if it is held. UpdateAllServersAsync releases it, so every path that takes the gate must
        /// end in that call or the list never refreshes again.
        /// </summary>
        private readonly SemaphoreSlim _loadingServersSemaphoreSlim = new(1);

        public ServersViewModel()
        {
            _vpnService.BytesReceived += OnBytesReceived;

            // The task is discarded, so the constructor does not wait for the IP lookup, and a
            // failure of the lookup is not observed here.
            _ = _ipService.RefreshInfoAsync();

            ConnectFromListCommand = new RelayCommand<Server>(ConnectFromListExecute);
            ConnectToOptimalServerCommand = new RelayCommand(ConnectToOptimalServerExecute);
            FilterAlphabeticServersCommand = new RelayCommand(FilterAlphabeticServersExecute);

            ConnectCommand = new AsyncRelayCommand(ConnectExecuteAsync);

            CloseCommand = new RelayCommand(CloseExecute);
            NavigateToGeneralPageCommand = new RelayCommand(NavigateToGeneralPageExecute);
            SignInCommand = new RelayCommand(SignInExecute);

            // Stored in a shared static that DisplaySingleFrame reads. For example, a value of
            // 15.6 rounds to 16 and enables single-frame mode, while 16.6 rounds to 17 and does
            // not.
            Constants.Constants.DisplaySingleFrame = Math.Round(GetRamGbCount()) <= MinimumRamCount;
        }

        /// <summary>
        /// Alphabetic sorting button command.
        /// </summary>
        public IRelayCommand FilterAlphabeticServersCommand { get; }

        /// <summary>
        /// Connect or disconnect button command.
        /// </summary>
        public IRelayCommand ConnectCommand { get; }

        /// <summary>
        /// Search filter collapse command.
        /// </summary>
        public IRelayCommand CloseCommand { get; }

        /// <summary>
        /// Sign in button command.
        /// </summary>
        public IRelayCommand SignInCommand { get; }

        public bool DisplaySingleFrame => Constants.Constants.DisplaySingleFrame;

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

        /// <summary>
        /// Sort order.
        /// </summary>
        public SortOrder SortOrder
        {
            get => _sortOrder;
            set => SetProperty(ref _sortOrder, value);
        }

        /// <summary>
        /// Estimate new location.
        /// </summary>
        public string LocationIp
        {
            get => _locationIp;
            set => SetProperty(ref _locationIp, value);
        }

        /// <summary>
        /// Estimate received value.
        /// </summary>
        public string Received
        {
            get => _received;
            set => SetProperty(ref _received, value);
        }

        /// <summary>
        /// Estimate sent value.
        /// </summary>
        public string Sent
        {
            get => _sent;
            set => SetProperty(ref _sent, value);
        }

        /// <summary>
        /// Connection duration.
        /// </summary>
        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        /// <summary>
        /// Icon of the selected country.
        /// </summary>
        public DrawingImage? SelectedCountryIconPath
        {
            get => _selectedCountryIconPath;
            set => SetProperty(ref _selectedCountryIconPath, value);
        }

        public VpnState CurrentVpnState
        {
            get => _currentVpnState;
            set => SetProperty(ref _currentVpnState, value);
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

        /// <summary>
        /// Need to check, is network still available.
        /// </summary>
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
                // SetProperty returns false for an unchanged value, so assigning the same text
                // again starts no search.
                if (SetProperty(ref _searchText, value))
                {
                    IsSearching = true;
                    // Only one rebuild runs at a time. If the gate is taken, this refresh is
                    // skipped, and the finally block of the running UpdateAllServersAsync queues
                    // another one if the text changed meanwhile.
                    _searchDebouncer.Debounce(() =>
                    {
                        if (_loadingServersSemaphoreSlim.Wait(0))
                        {
                            _ = UpdateAllServersAsync(true);
                        }
                    });
                }
            }
        }

        public bool IsPopupOpen
        {
            get => _isPopupOpen;
            set => SetProperty(ref _isPopupOpen, value);
        }

        private string _optimalServerName;
        public string OptimalServerName
        {
            get => _optimalServerName;
            set => SetProperty(ref _optimalServerName, value);
        }

        private AuthState _authState;
        public AuthState AuthState
        {
            get => _authState;
            set
            {
                SetProperty(ref _authState, value);
            }
        }

        private DataSizeUnit _receivedUnit;
        public DataSizeUnit ReceivedUnit
        {
            get => _receivedUnit;
            set
            {
                SetProperty(ref _receivedUnit, value);
            }
        }

        private DataSizeUnit _sentUnit;
        public DataSizeUnit SentUnit
        {
            get => _sentUnit;
            set
            {
                SetProperty(ref _sentUnit, value);
            }
        }

        /// <summary>
        /// Registers every messenger handler and reads the initial auth state. The weak-reference
        /// messenger throws if a recipient registers twice for the same message type, so this
        /// should run once per instance.
        /// </summary>
        public void Initialize()
        {
            WeakReferenceMessenger.Default.Register<DisplayedVpnStateChangedMessage>(this, OnDisplayedVpnStateChanged);
            WeakReferenceMessenger.Default.Register<ServersLoadedMessage>(this, OnServersLoaded);
            WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, OnLanguageChanged);
            WeakReferenceMessenger.Default.Register<IpReceivedMessage>(this, OnIpReceived);
            WeakReferenceMessenger.Default.Register<NetworkAvailabilityChangedMessage>(this, OnNetworkAvailabilityChanged);
            WeakReferenceMessenger.Default.Register<TimerTickMessage>(this, OnTimerTick);
            WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(this, OnAuthStateChanged);
            WeakReferenceMessenger.Default.Register<SettingsChangedMessage>(this, OnSettingsChanged);
            WeakReferenceMessenger.Default.Register<RequestRetryAttemptMessage>(this, OnRequestRetryAttempt);

            // A null service state is shown as Guest.
            AuthState = ServiceLocator.AuthService.State.GetValueOrDefault(Enums.AuthState.Guest);
        }

        /// <summary>
        /// On Guest, clears the search and the list on the UI context and wipes the saved
        /// selection. On Authorized with the VPN Disconnected or Connecting, it reselects and
        /// connects the server remembered in LastConnectedServerId, once.
        /// </summary>
        private void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
        {
            ProviderLocator.SynchronizationContextProvider.Run(() =>
            {
                AuthState = message.CurrentState;

                if (message.CurrentState is Enums.AuthState.Guest)
                {
                    // Goes through the SearchText setter, so a non-empty previous search also
                    // queues a debounced list rebuild.
                    SearchText = string.Empty;
                }

                if (AuthState == Enums.AuthState.Guest)
                {
                    AllServers.Clear();
                }
            });

            if (message.CurrentState == Enums.AuthState.Authorized &&
                ServiceLocator.VpnService.CurrentState is VpnState.Disconnected or VpnState.Connecting)
            {
                // A value of -1 means there is nothing to restore. An id no longer present in
                // ServersSource is silently ignored and stays saved.
                var lastConnectedServerId = SettingsProvider.Instance.GetSetting<int>("LastConnectedServerId");

                if (lastConnectedServerId != -1)
                {
                    var lastConnectedServer = _serversService.ServersSource.SelectMany(s => s.Servers)
                        .FirstOrDefault(s => s.Id == lastConnectedServerId);

                    if (lastConnectedServer is not null)
                    {
                        // The third argument is connect, as in ConnectFromListExecute, so this
                        // also connects. The id is then reset to -1 so the restore happens only
                        // once.
                        _serversService.SelectServer(lastConnectedServer, false, true);

                        WeakReferenceMessenger.Default.Send<ChangeSettingsMessage>(new("LastConnectedServerId", -1));
                    }
                }
            }

            if (message.CurrentState == Enums.AuthState.Guest)
            {
                // Reset selected server on logout.
                WeakReferenceMessenger.Default.Send<ChangeSettingsMessage>(new("SelectedServerName", string.Empty));
                WeakReferenceMessenger.Default.Send<ChangeSettingsMessage>(new("SelectedServerCountryCode", string.Empty));
                WeakReferenceMessenger.Default.Send<ChangeSettingsMessage>(new("SelectedServerId", -1));
            }
        }

        /// <summary>
        /// Logs -1 for a null full list. The connection-problem check needs that list, so it is
        /// skipped when the list is null.
        /// </summary>
        private void OnServersLoaded(object recipient, ServersLoadedMessage message)
        {
            ServiceLocator.Logger.LogInformation($"Servers loaded: {message.Servers?.Count ?? -1}");
            ServiceLocator.Logger.LogInformation($"Servers filtered: {message.SupportedServers.Count}");

            LoadServers(message.SupportedServers);

            if (message.Servers is not null)
            {
                UpdateHasConnectionProblem(message.Servers, message.SupportedServers);
            }
        }

        /// <summary>
        /// Flags a problem when the saved selected server id is in none of the supported country
        /// servers. In that case it builds the hint text naming the protocol from settings. With
        /// nothing selected (-1), the flag is simply cleared.
        /// </summary>
        private void UpdateHasConnectionProblem(List<CountryServer> servers, List<CountryServer> supportedServers)
        {
            var selectedServerId = SettingsProvider.Instance.GetSetting<int>("SelectedServerId");

            if (selectedServerId == -1)
            {
                HasConnectingProblem = false;
                return;
            }

            var foundSupportedServer = supportedServers.FindIndex(countryServer =>
                countryServer.Servers.Any(server => server.Id == selectedServerId));

            HasConnectingProblem = foundSupportedServer == -1;

            // ChangeProtocolText is only written here. When there is no problem, or the format
            // resource is missing or empty, it keeps its previous value.
            if (HasConnectingProblem)
            {
                if (Application.Current.TryFindResource("AwareToChangeProtocolString") is string formatString && !string.IsNullOrEmpty(formatString))
                {
                    // Protocol is stored as a byte setting and defaults to OpenVPN. A protocol
                    // without a case, or a missing name resource, gives an empty hint.
                    var currentProtocol = (VpnProtocol)_settingsProvider.GetSetting("Protocol", (byte)VpnProtocol.OpenVPN);

                    var protocolString = currentProtocol switch
                    {
                        VpnProtocol.OpenVPN => Application.Current.TryFindResource(Constants.Constants.ProtocolOvpnTcp) as string,
                        VpnProtocol.UDP => Application.Current.TryFindResource("ProtocolOvpnUdp") as string,
                        VpnProtocol.Wireguard => Application.Current.TryFindResource("ProtocolWg") as string,
                        _ => string.Empty
                    };

                    ChangeProtocolText = !string.IsNullOrEmpty(protocolString) ? string.Format(formatString, protocolString) : string.Empty;
                }
            }
        }

        /// <summary>
        /// Replaces the country list, refreshes signal bars and the optimal server, restores the
        /// saved request locations, prunes them, then rebuilds the view and the header name.
        /// </summary>
        private void LoadServers(List<CountryServer> countryServers)
        {
            // If a rebuild holds the gate, the whole message is dropped and _allCountryServers
            // keeps its previous content. On success, the gate is released by the
            // UpdateAllServersAsync call below.
            if (!_loadingServersSemaphoreSlim.Wait(0))
            {
                return;
            }

            _allCountryServers.Clear();

            if (countryServers.Any())
            {
                ServiceLocator.Logger.LogInformation($"Loading {countryServers.Count} country servers.");
                _allCountryServers.AddRange(countryServers);

                var allServersToUpdate = _allCountryServers.SelectMany(server => server.Servers).ToList();
                ServiceLocator.Logger.LogInformation($"Updating signal bars for {allServersToUpdate.Count} servers.");
                foreach (var server in allServersToUpdate)
                {
                    server.UpdateSignalBars();
                }
            }

            OptimalServer = _serversService.GetCurrentOptimalServer();
            // The optimal country is looked up by country code in the service's ServersSource. If
            // there is no optimal server or no source, the previous OptimalCountryServer is kept.
            if (OptimalServer != null && _serversService.ServersSource.Count > 0)
            {
                OptimalCountryServer = _serversService.ServersSource.FirstOrDefault(s => s.CountryCode == OptimalServer.CountryCode);
            }

            // A missing or empty saved list leaves the current requests untouched.
            if (SettingsProvider.Instance.TryGetSetting<List<ServerByRequest>>("ServersByRequest", out var savedRequests)
                    && savedRequests is not null && savedRequests.Count > 0)
            {
                _serversByRequest.Clear();
                _serversByRequest.AddRange(savedRequests);
            }

            // Runs after the country load, so requests for countries that now have servers are
            // removed before they are displayed.
            CheckRequestServers();

            // needFilter is true only while a search is active, so a plain reload lists every
            // country.
            _ = UpdateAllServersAsync(!string.IsNullOrWhiteSpace(SearchText));

            OptimalServerName = _serversService.GetCurrentServerName();
        }

        /// <summary>
        /// Handles the single connect/disconnect button. It acts at most once per 2 seconds, then:
        /// disconnects if a connection is live or in progress; otherwise sends non-authorized users
        /// to authorization; refuses when offline; otherwise asks for a missing L2TP/PPTP password,
        /// replaces a vanished server and starts connecting.
        /// </summary>
        private async Task ConnectExecuteAsync()
        {
            const int closeConnectCheckingDelayMilliseconds = 2000;

            // Clicks within 2000 ms of the last accepted one are ignored. For example, a click at
            // 10.0 s sets the next allowed time to 12.0 s, so a click at 11.5 s does nothing.
            if (DateTimeOffset.Now < _nextConnectinDateTime)
            {
                return;
            }

            _nextConnectinDateTime = DateTimeOffset.Now.AddMilliseconds(closeConnectCheckingDelayMilliseconds);

            // Connecting and Disconnecting count as active too, so a click while connecting
            // disconnects instead of starting a second connection.
            if (CurrentVpnState is VpnState.Connecting or VpnState.Connected or VpnState.Disconnecting)
            {
                ProviderLocator.ReconnectProvider.ResetNextCheckingTime();
                ServiceLocator.AutoProtocolConnectService.Cancel();
                _vpnService.IsConnectionBroken = false;
                _vpnService.IsChangingServer = false;
                _vpnService.Disconnect();

                ServiceLocator.Logger.LogInformation("Disconnected VPN.");
            }
            else if (ServiceLocator.AuthService.State != Enums.AuthState.Authorized)
            {
                // Any state other than Authorized, including Expired, is reset to Guest before
                // navigating.
                ServiceLocator.AuthService.SetState(Enums.AuthState.Guest);
                WeakReferenceMessenger.Default.Send<NavigateToMessage>(new(Enums.PagesEnum.AuthorizationPage, Enums.NavigationKeys.Login, true));

                ServiceLocator.Logger.LogInformation("Navigated to AuthPage.");
            }
            else if (ProviderLocator.NetworkProvider.NetworkStatus != Enums.NetworkStatus.Online)
            {
                WeakReferenceMessenger.Default.Send<ShowNotificationMessage>(new("No internet connection", Enums.NotificationType.Error));

                ServiceLocator.Logger.LogInformation("No internet connection.");
            }
            else
            {
                var protocol = (VpnProtocol)SettingsProvider.Instance.GetSetting("Protocol", (byte)VpnProtocol.OpenVPN);
                var connectionAllowed = true;

                if (protocol is VpnProtocol.PPTP or VpnProtocol.L2TP)
                {
                    var l2TpPptpPassword = _settingsProvider.GetSetting<string>("L2TpPptpPassword");

                    // An empty password, or one made only of PasswordSymbol, opens the dialog.
                    // Confirming saves the entered value through a settings message. Declining
                    // leaves connectionAllowed false, but the server check below still runs.
                    if (string.IsNullOrEmpty(l2TpPptpPassword) || l2TpPptpPassword.All(c => c == PasswordSymbol))
                    {
                        var result = await DialogLocator.L2TpPptpPasswordDialog.ShowAsync(l2TpPptpPassword);

                        if (result.OperationResult is Enums.OperationResult.Yes)
                        {
                            WeakReferenceMessenger.Default.Send<ChangeSettingsMessage>(new("L2TpPptpPassword", result.Parameter));
                        }
                        else
                        {
                            connectionAllowed = false;
                        }
                    }
                }

                // True means the saved server was replaced and a notice was shown. In that case
                // nothing connects on this click.
                if (await CheckExistsServerAsync() is false)
                {
                    var servers = ServiceLocator.ServersService;
                    // Recomputed from the service's current lists rather than the last message, so
                    // the problem flag matches what will be connected.
                    UpdateHasConnectionProblem(servers.ServersSource, servers.SupportedServers);

                    if (connectionAllowed && !HasConnectingProblem)
                    {
                        ServiceLocator.Logger.LogInformation("Connecting to VPN.");

                        // Both connection paths run on the thread pool and are not awaited, so the
                        // command finishes before the connection does.
                        if (protocol == VpnProtocol.Auto)
                        {
                            _ = Task.Run(async () => await ServiceLocator.AutoProtocolConnectService.ConnectAutoAsync(_serversService.GetCurrentServer()));
                        }
                        else
                        {
                            _ = Task.Run(async () => await _vpnService.ConnectAsync(_serversService.GetCurrentServer()));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when nothing is selected or the selected id is still among the supported
        /// servers. Otherwise it picks the first server of the saved country, or the optimal server
        /// if that country is gone or empty. It selects that server without connecting, shows an
        /// attention dialog naming the old and new servers, and returns true.
        /// </summary>
        private async Task<bool> CheckExistsServerAsync()
        {
            var serverId = SettingsProvider.Instance.GetSetting<int>("SelectedServerId");
            if (serverId == -1)
            {
                return false;
            }

            if (_serversService.SupportedServers.FirstOrDefault(countryServer => countryServer.Servers.Any(s => s.Id == serverId)) is not null)
            {
                return false;
            }

            var savedCountryCode = SettingsProvider.Instance.GetSetting<string>("SelectedServerCountryCode");

            var oldCountryServer = _serversService.SupportedServers.FirstOrDefault(
                countryServer => countryServer.CountryCode?.Equals(savedCountryCode, StringComparison.Ordinal) ?? false);

            // The saved country code is matched ordinally, so it must equal the stored code
            // exactly, including case.
            var hasCountry = oldCountryServer?.Servers is not null && oldCountryServer.Servers.Count > 0;
            var newServer = hasCountry ? oldCountryServer!.Servers.First() : _serversService.GetCurrentOptimalServer();
            var oldName = SettingsProvider.Instance.GetSetting<string>("SelectedServerName");

            // isOptimal is true only when falling back to the optimal server.
            _serversService.SelectServer(newServer!, !hasCountry, false);

            // Placeholder {0} receives the name saved in SelectedServerName and {1} the newly
            // selected server's name.
            var template = (Application.Current.TryFindResource("UnavailableServerChangedString") as string) ?? "Server {0} is no longer available, it has been automatically replaced with {1}";
            var newName = _serversService.GetCurrentServerName();
            await DialogLocator.AttentionDialog.ShowAsync(new CustomDialogParams
            {
                Title = ((Application.Current.TryFindResource("AttentionString") as string) ?? "Attention").ToString(),
                Description = string.Format(template, oldName, _serversService.GetCurrentServerName()),
                PrimaryButtonText = ((Application.Current.TryFindResource("OkString") as string) ?? "OK").ToString()
            });
            OptimalServerName = newName;

            return true;
        }

        /// <summary>
        /// Filter all servers by name.
        /// </summary>
        private void FilterAlphabeticServersExecute()
        {
            // Skipped while a rebuild holds the gate, so a click during loading changes neither
            // sort field.
            if (!_loadingServersSemaphoreSlim.Wait(0))
            {
                return;
            }

            // Clicks cycle through the states: None/None, then Alphabetic/Ascending, then
            // Alphabetic/Descending, then back to None/None, because reaching SortOrder.None also
            // resets the type below.
            if (SortType == ServersListSortType.None)
            {
                SortOrder = SortOrder.Ascending;
                SortType = ServersListSortType.Alphabetic;
            }
            else
            {
                SortOrder = SortOrder switch
                {
                    SortOrder.None => SortOrder.Ascending,
                    SortOrder.Ascending => SortOrder.Descending,
                    SortOrder.Descending => SortOrder.None,
                    _ => SortOrder.Ascending
                };
            }

            if (SortOrder == SortOrder.None && SortType == ServersListSortType.Alphabetic)
            {
                SortType = ServersListSortType.None;
            }

            _ = UpdateAllServersAsync(true);
        }

        /// <summary>
        /// Show server request dialog for the selected location.
        /// </summary>
        [RelayCommand]
        private async Task RequestServerAsync(object parameter)
        {
            var modalHeader = (Application.Current.TryFindResource("ModalServerRequestHeader") as string) ?? string.Empty;
            var requestTextTemplate = (Application.Current.TryFindResource("ServerRequestBtn") as string) ?? string.Empty;

            // Nothing is shown when the parameter is not a ServerByRequest or either resource
            // string is missing or empty. Both templates receive the country name as {0}.
            if (parameter is ServerByRequest server && !string.IsNullOrEmpty(modalHeader) && !string.IsNullOrEmpty(requestTextTemplate))
            {
                await DialogLocator.ServerRequestDialog.ShowAsync(new ServerByRequestDialogParams
                {
                    ServerByRequest = server,
                    CountrySupportText = string.Format(modalHeader, server.CountryName),
                    ServerRequestText = string.Format(requestTextTemplate, server.CountryName)
                });
            }
        }

        /// <summary>
        /// Remembers the state and builds the location line. Ready gives the country name, a middle
        /// dot, then the IP. Loading gives the progress text. Any other state gives the unavailable
        /// text, with "..." as the fallback for missing resources.
        /// </summary>
        private void OnIpReceived(object sender, IpReceivedMessage message)
        {
            _lastReceivedState = message.State;

            LocationIp = message.State switch
            {
                IpReceivedState.Ready => $"{message.CountryName} · {message.IpAddress}",
                IpReceivedState.Loading => (Application.Current.Resources["IpCheckProgress"] as string) ?? "...",
                _ => (Application.Current.Resources["IpUnavailable"] as string) ?? "..."
            };
        }

        /// <summary>
        /// Runs on the UI context. Disconnected clears the traffic text, picks a fresh optimal
        /// server and waits for a new IP lookup. Connected records the connected server and its
        /// country icon and refreshes the IP in the background. Every state ends by updating
        /// OptimalServerName.
        /// </summary>
        private void OnDisplayedVpnStateChanged(object recipient, DisplayedVpnStateChangedMessage message)
        {
            ProviderLocator.SynchronizationContextProvider.Run(async () =>
            {
                CurrentVpnState = message.NewState;

                switch (CurrentVpnState)
                {
                    case VpnState.Disconnected:
                        Received = string.Empty;
                        Sent = string.Empty;

                        _serversService.RefreshOptimalServer();
                        OptimalServer = _serversService.GetCurrentOptimalServer();
                        OptimalCountryServer = _serversService.ServersSource.FirstOrDefault(s => s.CountryCode == OptimalServer?.CountryCode);

                        await _ipService.RefreshInfoAsync();

                        break;
                    case VpnState.Connected:
                        ConnectedServer = _vpnService.CurrentServer;
                        var selectedCountry = _allCountryServers.FirstOrDefault(country => country.Servers.Any(server => server.Id == _serversService.GetCurrentServer()?.Id));
                        // Falls back to an empty DrawingImage when the current server is not in
                        // the loaded countries.
                        SelectedCountryIconPath = selectedCountry?.IconPath ?? new();

                        _ = Task.Run(async () => await _ipService.RefreshInfoAsync());

                        break;
                }

                OptimalServerName = _serversService.GetCurrentServerName();
            });
        }

        /// <summary>
        /// Build server request list from <see cref="_serversByRequest" /> using current search text and sort order.
        /// </summary>
        /// <returns>Filtered server request list.</returns>
        private List<ServerByRequest> GetFilteredRequestServers()
        {
            return GetFilteredRequestServers(SearchText, _sortOrder);
        }

        /// <summary>
        /// With blank search text and no sort order, the same _serversByRequest instance is
        /// returned rather than a copy. Otherwise a new filtered or sorted list is returned.
        /// </summary>
        private List<ServerByRequest> GetFilteredRequestServers(string searchText, SortOrder sortOrder)
        {
            var servers = _serversByRequest;
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                servers = servers.Where(s => s.CountryName.Contains(searchText, StringComparison.CurrentCultureIgnoreCase)).ToList();
            }

            servers = sortOrder switch
            {
                SortOrder.Ascending => servers.OrderBy(s => s.CountryName).ToList(),
                SortOrder.Descending => servers.OrderByDescending(s => s.CountryName).ToList(),
                _ => servers
            };

            return servers;
        }

        /// <summary>
        /// Update all servers view.
        /// </summary>
        private async Task UpdateAllServersAsync(bool needFilter)
        {
            // Snapshots the search, sort and auth state. Each later check compares the live
            // trimmed SearchText with this snapshot and abandons the run once the user has typed,
            // leaving the newer text to the re-debounce in finally.
            var searchText = SearchText.Trim();
            var sortOrder = SortOrder;
            var sortType = SortType;
            var authState = ServiceLocator.AuthService.State;
            // Expired counts as authorized here, so an expired user with no servers also sees the
            // empty-list state.
            var isAuthorized = authState is Enums.AuthState.Authorized or Enums.AuthState.Expired;

            try
            {
                var requestServerSearch = _serversByRequest.ToList();
                List<ServerByRequest>? filteredRequestServers = null;
                AdditionalServers? requestServers = null;

                // Only when there are no countries and no requests: the view is cleared and just
                // the search mode, empty flag and optimal server are updated.
                if (_allCountryServers.Count == 0 && _serversByRequest.Count == 0)
                {
                    filteredRequestServers = FilterRequestServers(requestServerSearch, searchText, sortOrder);
                    requestServers = new();
                    if (filteredRequestServers.Count > 0)
                    {
                        foreach (var request in filteredRequestServers)
                        {
                            requestServers.Servers.Add(request);
                        }
                    }

                    // The comparison is against the trimmed text, so only a real change of the
                    // search stops this run.
                    if (SearchText.Trim() != searchText)
                    {
                        return;
                    }

                    ProviderLocator.SynchronizationContextProvider.Run(() =>
                    {
                        IsSearchMode = !string.IsNullOrWhiteSpace(searchText);
                        AllServers.Clear();
                        
                        // Empty state is shown only to authorized or expired users with no search
                        // text. A search that finds nothing never sets it.
                        IsServerListEmpty = isAuthorized && string.IsNullOrEmpty(searchText);

                        if (IsServerListEmpty)
                        {
                            ClearOptimalServers();
                        }

                        if (requestServers.Servers.Count > 0)
                        {
                            AllServers.Add(requestServers);
                        }
                    });
                    return;
                }

                var allCountriesRef = _allCountryServers.ToList();
                if (SearchText.Trim() != searchText)
                {
                    return;
                }

                var filteredServers = new List<BaseServer>();

                // Filtering needs both needFilter and non-blank text. Sorting always runs, with
                // the snapshotted sort order and type passed to the provider.
                if (needFilter && !string.IsNullOrWhiteSpace(searchText))
                {
                    filteredServers.AddRange(ProviderLocator.ServersProvider.FilterCountryServers(allCountriesRef, searchText));
                }
                else
                {
                    filteredServers.AddRange(allCountriesRef);
                }

                filteredServers = ProviderLocator.ServersProvider.SortCountryServers(filteredServers, sortOrder, sortType);

                // Request locations are filtered by the same text and ordered by the same sort
                // order as the countries.
                filteredRequestServers = FilterRequestServers(requestServerSearch, searchText, sortOrder);

                requestServers = new();
                if (filteredRequestServers.Count > 0)
                {
                    foreach (var request in filteredRequestServers)
                    {
                        requestServers.Servers.Add(request);
                    }
                }

                if (SearchText.Trim() != searchText)
                {
                    return;
                }

                // The view is cleared on the UI context before the new items are added in batches
                // below.
                ProviderLocator.SynchronizationContextProvider.Run(() =>
                                {
                                    IsSearchMode = !string.IsNullOrWhiteSpace(searchText);
                                    AllServers.Clear();
                                });

                // окно «Запрашиваемые локации» вставляем только когда нет фильтра по поиску
                if (string.IsNullOrWhiteSpace(searchText) && requestServers.Servers.Count > 0)
                {
                    filteredServers.Add(requestServers);
                }

                if (SearchText.Trim() != searchText)
                {
                    return;
                }

                ProviderLocator.SynchronizationContextProvider.Run(async () =>
                {
                    // Unlike the no-data branch, the empty flag here also needs zero results.
                    // Otherwise the optimal server is checked before the items are added.
                    IsServerListEmpty = isAuthorized && string.IsNullOrEmpty(searchText) && filteredServers.Count == 0;

                    if (IsServerListEmpty)
                    {
                        ClearOptimalServers();
                    }
                    else
                    {
                        UpdateOptimalServerIfNeeded();
                    }

                    // Batched loading to keep UI responsive
                    await AddServersInBatchesAsync(filteredServers, searchText);
                });
            }
            finally
            {
                // Runs on every exit, including the early returns for a changed search. It
                // releases the gate taken by the caller and clears IsSearching.
                _isUpdatingServers = false;
                _loadingServersSemaphoreSlim.Release();

                ProviderLocator.SynchronizationContextProvider.Run(() => IsSearching = false);

                // Compares case-insensitively, unlike the earlier checks. If the text changed
                // during this run, another debounced rebuild is queued so that the latest search
                // gets applied.
                if (!SearchText.Trim().Equals(searchText, StringComparison.InvariantCultureIgnoreCase))
                {
                    _searchDebouncer.Debounce(() =>
                    {
                        if (_loadingServersSemaphoreSlim.Wait(0))
                        {
                            _ = UpdateAllServersAsync(true);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Adds items 10 per batch with a 50 ms pause between batches, and stops as soon as the
        /// search text changes. For example, 25 items go in as 10, 10 and 5, with pauses after the
        /// first two batches only.
        /// </summary>
        private async Task AddServersInBatchesAsync(List<BaseServer> servers, string originalSearchText)
        {
            const int batchSize = 10;

            for (var i = 0; i < servers.Count; i += batchSize)
            {
                if (SearchText.Trim() != originalSearchText)
                {
                    return;
                }

                var currentBatchSize = Math.Min(batchSize, servers.Count - i);

                for (var j = 0; j < currentBatchSize; j++)
                {
                    var server = servers[i + j];
                    if (server is CountryServer country)
                    {
                        // Countries refresh their own filtered server lists. A single server gets
                        // highlight segments for the current, untrimmed SearchText.
                        country.RefreshFilteredServers();
                    }
                    else if (server is Server s)
                    {
                        s.HighlightText = ServiceLocator.TextService.GetHighlightedSegments(s.Name, SearchText);
                    }

                    AllServers.Add(server);
                }

                if (i + batchSize < servers.Count)
                {
                    await Task.Delay(50);
                }
            }
        }

        /// <summary>
        /// Keeps requests whose CountryName contains the text, case-insensitively under the current
        /// culture, then orders them by CountryName. SortOrder.None keeps the original order.
        /// Always returns a new list.
        /// </summary>
        private List<ServerByRequest> FilterRequestServers(List<ServerByRequest> servers, string searchText, SortOrder sortOrder)
        {
            IEnumerable<ServerByRequest> filtered = servers;
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                filtered = filtered.Where(s => s.CountryName.Contains(searchText, StringComparison.CurrentCultureIgnoreCase));
            }

            filtered = sortOrder switch
            {
                SortOrder.Ascending => filtered.OrderBy(s => s.CountryName),
                SortOrder.Descending => filtered.OrderByDescending(s => s.CountryName),
                _ => filtered
            };

            return filtered.ToList();
        }

        private void ClearOptimalServers()
        {
            OptimalServer = null;
            OptimalCountryServer = null;
        }

        /// <summary>
        /// Replaces the optimal server when none is set or it has left ServersSource, then decides
        /// whether it is shown for the current search.
        /// </summary>
        private void UpdateOptimalServerIfNeeded()
        {
            var needRefresh = OptimalServer is null || !_serversService.ServersSource.Any(cs => cs.Servers?.Contains(OptimalServer) == true);

            if (needRefresh)
            {
                _serversService.RefreshOptimalServer();
                OptimalServer = _serversService.GetCurrentOptimalServer();
                OptimalCountryServer = _serversService.ServersSource.FirstOrDefault(s => s.CountryCode == OptimalServer?.CountryCode);
            }

            if (OptimalServer is null || OptimalCountryServer is null)
            {
                return;
            }

            // After a replacement, the OptimalServer and OptimalCountryServer setters have already
            // applied highlighting. So highlighting is redone only for a kept server, against the
            // current search.
            if (!needRefresh)
            {
                OptimalServer.HighlightText = ServiceLocator.TextService.GetHighlightedSegments(OptimalServer?.Name, SearchText);
                OptimalCountryServer.HighlightText = ServiceLocator.TextService.GetHighlightedSegments(OptimalCountryServer?.CountryName, SearchText);
            }

            // Overrides the SupportedServers-based value set by the OptimalServer setter with a
            // search-match check.
            IsOptimalServerVisible = OptimalServer is not null && ProviderLocator.ServersProvider.IsServerMatch(SearchText, OptimalServer);
        }

        /// <summary>
        /// Remove from <see cref="_serversByRequest" /> the requests whose country code exists in <see cref="_allCountryServers" />,
        /// or, when no servers are loaded, whose country name is in <see cref="ServersAdded" />.
        /// </summary>
        public void CheckRequestServers()
        {
            // Codes go into a set so each request is a single lookup. Requests with a blank code,
            // or a blank name in the second branch, are never removed.
            if (_allCountryServers is not null && _allCountryServers.Count > 0)
            {
                var allCodes = _allCountryServers
                    .Where(s => !string.IsNullOrWhiteSpace(s.CountryCode))
                    .Select(s => s.CountryCode)
                    .ToHashSet();

                // ToList copies the matches first, so removing from _serversByRequest does not
                // break the enumeration.
                foreach (var serverNotFound in _serversByRequest.Where(s => !string.IsNullOrWhiteSpace(s.CountryCode) && allCodes.Contains(s.CountryCode)).ToList())
                {
                    _serversByRequest.Remove(serverNotFound);
                }
            }
            else if (ServersAdded is not null && ServersAdded.Count > 0)
            {
                var nameSet = new HashSet<string>(
                    ServersAdded
                        .Where(n => !string.IsNullOrWhiteSpace(n))
                );

                foreach (var serverNotFound in _serversByRequest.Where(s =>
                             !string.IsNullOrWhiteSpace(s.CountryName) && nameSet.Contains(s.CountryName)).ToList())
                {
                    _serversByRequest.Remove(serverNotFound);
                }
            }
        }

        /// <summary>
        /// Both counters are formatted the same way, each with its own unit; see
        /// ConvertBytesToString.
        /// </summary>
        private void OnBytesReceived(object? sender, BytesResponseEventArgs e)
        {
            var (receivedString, receivedUnit) = ConvertBytesToString(e.Received);
            Received = receivedString;
            ReceivedUnit = receivedUnit;

            var (sentString, sentUnit) = ConvertBytesToString(e.Sent);
            Sent = sentString;
            SentUnit = sentUnit;
        }

        /// <summary>
        /// Picks TB, GB or MB by the largest unit not above the value and formats it with one
        /// decimal. Below 1 GB everything is shown in MB, so 524288 bytes shows as 0.5 Mb and
        /// 1610612736 bytes as 1.5 Gb.
        /// </summary>
        private (string String, DataSizeUnit Unit) ConvertBytesToString(long bytes)
        {
            const long gb = 1073741824; // 1024 * 1024 * 1024
            const long mb = 1048576;    // 1024 * 1024
            const long tb = 1099511627776; // 1024 * 1024 * 1024 * 1024

            double val;
            DataSizeUnit unit;

            if (bytes >= tb)
            {
                val = bytes / (double)tb;
                unit = DataSizeUnit.Tb;
            }
            else if (bytes >= gb)
            {
                val = bytes / (double)gb;
                unit = DataSizeUnit.Gb;
            }
            else
            {
                val = bytes / (double)mb;
                unit = DataSizeUnit.Mb;
            }

            return (val.ToString("F1"), unit);
        }

        /// <summary>
        /// Rebuilds the localized names of the optimal server, every loaded country and every
        /// request, then the header name.
        /// </summary>
        private void OnLanguageChanged(object recipient, LanguageChangedMessage message)
        {
            OptimalServer?.UpdateName();

            foreach (var countryServer in _allCountryServers)
            {
                countryServer.OnLanguageChanged();
            }

            foreach (var request in _serversByRequest)
            {
                request.OnLanguageChanged();
            }

            OptimalServerName = _serversService.GetCurrentServerName();
        }

        private void OnNetworkAvailabilityChanged(object recipient, NetworkAvailabilityChangedMessage message)
        {
            // Any status other than Online counts as unavailable.
            IsNetworkAvailable = message.NetworkStatus == Enums.NetworkStatus.Online;
        }

        private void CloseExecute()
        {
            HasConnectingProblem = false;
        }

        /// <summary>
        /// Only Disconnected and Connected, with a known connect time, touch Status. Connected
        /// shows elapsed time using total hours, so 26 h 5 min 3 s becomes 26:05:03. Disconnected
        /// clears it.
        /// </summary>
        private void OnTimerTick(object recipient, TimerTickMessage message)
        {
            if (_vpnService.CurrentState is not (VpnState.Disconnected or VpnState.Connected) || message.VpnConnectedTime == DateTimeOffset.MinValue)
            {
                return;
            }

            var time = DateTimeOffset.Now - message.VpnConnectedTime;
            Status = _vpnService.CurrentState == VpnState.Connected ? $"{((int)time.TotalHours).ToString("D2")}:{(time.Minutes).ToString("D2")}:{(time.Seconds).ToString("D2")}" : string.Empty;
        }

        private void SignInExecute()
        {
            // Matches the guest path of ConnectExecuteAsync, but navigates to LoginPage instead of
            // AuthorizationPage.
            ServiceLocator.AuthService.SetState(Enums.AuthState.Guest);
            WeakReferenceMessenger.Default.Send<NavigateToMessage>(new(Enums.PagesEnum.LoginPage, Enums.NavigationKeys.Login, true));
        }

        private void OnSettingsChanged(object recipient, SettingsChangedMessage message)
        {
            // Only SelectedServerId changes matter here. The new selection's name and country code
            // are saved so that CheckExistsServerAsync can later name it and find a replacement in
            // the same country.
            if (message.Key.Equals("SelectedServerId", StringComparison.Ordinal))
            {
                OptimalServerName = _serversService.GetCurrentServerName();

                // Persist currently selected server name whenever selection changes.
                WeakReferenceMessenger.Default.Send<ChangeSettingsMessage>(new("SelectedServerName", OptimalServerName));
                WeakReferenceMessenger.Default.Send<ChangeSettingsMessage>(new("SelectedServerCountryCode", _serversService.GetCurrentServer()?.CountryCode ?? string.Empty));
            }
        }

        private void OnRequestRetryAttempt(object recipient, RequestRetryAttemptMessage message)
        {
            // Ignore not needed messages or attempts lower than 2.
            if (!message.NeedShow || message.Attempt <= 1)
            {
                return;
            }

            // Show attempt nums only for ip receiving.
            if (message.RequestRetryType != Enums.RequestRetryType.IpReceiving)
            {
                return;
            }

            // Appends the formatted attempt to the progress text. This replaces the location line
            // until the next IpReceivedMessage.
            LocationIp = $"{(Application.Current.Resources["IpCheckProgress"] as string) ?? "..."} {message.FormatAttempt()}";
        }
    }
}
