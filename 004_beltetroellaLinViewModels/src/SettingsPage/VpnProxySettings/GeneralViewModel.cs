using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Dialogs;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces.Dialogs;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using VpnManager.Abstracts.Entities;
using VpnProtocol = beltetro.ellaLin.Models.Enums.VpnProtocol;

namespace beltetro.ellaLin.ViewModels.SettingsPage.VpnProxySettings;

public class GeneralViewModel : ObservableObject
{
    /// <summary>
    /// Length of the post-update cooldown in seconds. RefreshExecute is refused while UpdateStatus
    /// is Updated, so a new refresh can start only after this countdown reaches zero.
    /// </summary>
    private const int CountdownValue = 60;
    private readonly ServersProvider _serversProvider = ProviderLocator.ServersProvider;
    private readonly Debouncer _debouncer = new(500);
    private bool _isRuLocalization;
    /// <summary>
    /// Moment the cooldown ends. DateTimeOffset.MinValue means no countdown is running, and
    /// OnTimerTick checks for it before doing any countdown work.
    /// </summary>
    private DateTimeOffset _countdownEndTime;
    /// <summary>
    /// Set on a successful sign-in while servers are not yet fully loaded. It is cleared by a full
    /// load, by CancelExecute, or when the home page is reached with the network up.
    /// </summary>
    private bool _needHandleSuccess;
    /// <summary>
    /// _isBackgroundUpdating marks a refresh started by CheckRefreshConnectedDelay that has not yet
    /// produced a ServersLoadedMessage. _isBackgroundUpdated blocks a second such refresh until the
    /// displayed VPN state becomes inactive again.
    /// </summary>
    private bool _isBackgroundUpdating;
    private bool _isBackgroundUpdated;
    private bool _isWorking;
    private bool _isNetworkAvailable;
    private bool _isFullyLoaded;
    private bool _needUpdateProtocol;
    private bool _needRefreshServerList;
    private CancellationTokenSource? _refreshCancellationTokenSource;
    private int _countdown;
    private UpdateServerListStatus _updateStatus;
    private string _statusMessage = string.Empty;
    private string _attemptsMessage = string.Empty;
    private DateTime _lastUpdatedServerListTimestamp;
    private AuthState _authState;
    private VpnState _currentVpnState;
    private VpnProtocol _selectedProtocol;
    private bool _isAdjustingObfuscations;
    private byte _protocolSelectedIndex;
    /// <summary>
    /// Starts true, so the constructor turns IPv6 off before any binding happens.
    /// </summary>
    private bool _isIpv6Denied = true;
    private bool _localNetworkEnabled = true;

    public ObservableCollection<string> Obfuscations { get; set; } = new ObservableCollection<string>();

    public GeneralViewModel()
    {
        // CancelCommand passes its bool parameter through as needChangeUpdateStatus.
        CancelCommand = new RelayCommand<bool>(CancelExecute);
        RefreshCommand = new RelayCommand(RefreshExecute);
        ResetSettingsCommand = new AsyncRelayCommand(ResetSettingsExecuteAsync);
        OpenKillSwitchHelpCommand = new AsyncRelayCommand(OpenKillSwitchHelpExecuteAsync);
        OpenObfuscationModalCommand = new AsyncRelayCommand(OpenObfuscationModalExecuteAsync);
        // The field initializer has already set _isIpv6Denied to true, so this call always runs
        // during construction.
        if (_isIpv6Denied)
        {
            ServiceLocator.IpService.SetIpv6State(false);
        }
    }

    public IRelayCommand CancelCommand { get; }
    public IRelayCommand RefreshCommand { get; }
    public IRelayCommand ResetSettingsCommand { get; }
    public IRelayCommand OpenKillSwitchHelpCommand { get; }
    public IRelayCommand OpenObfuscationModalCommand { get; }

    public bool IsRuLocalization
    {
        get => _isRuLocalization;
        set => SetProperty(ref _isRuLocalization, value);
    }

    public bool IsIpv6Denied
    {
        get => _isIpv6Denied;
        set
        {
            // IpService takes the enabled state, so the value is inverted: denying IPv6 (true)
            // calls SetIpv6State(false). Nothing is called when the value is unchanged.
            if (SetProperty(ref _isIpv6Denied, value))
            {
                ServiceLocator.IpService.SetIpv6State(!value);
            }
        }
    }

    public VpnState CurrentVpnState
    {
        get => _currentVpnState;
        set => SetProperty(ref _currentVpnState, value);
    }

    public AuthState AuthState
    {
        get => _authState;
        set => SetProperty(ref _authState, value);
    }

    public DateTime LastUpdatedServerListTimestamp
    {
        get => _lastUpdatedServerListTimestamp;
        set
        {
            // LastUpdated is computed from this timestamp, so its change notification has to be
            // raised here by hand.
            if (SetProperty(ref _lastUpdatedServerListTimestamp, value))
            {
                OnPropertyChanged(nameof(LastUpdated));
            }
        }
    }

    public string LastUpdated
    {
        get
        {
            // MinValue means no update has been recorded, either in this session or in the saved
            // ticks read by Initialize. The localized resource is used, with an English fallback.
            if (LastUpdatedServerListTimestamp == DateTime.MinValue)
                return Application.Current.TryFindResource("NotUpdatedYetString")?.ToString() ??
                       "Not updated yet";

            var now = DateTime.Now;
            // An update at 14:05 today shows as 14:05. The same time on an earlier day gets the
            // day.month.year prefix in front of it.
            return LastUpdatedServerListTimestamp.ToString(now.Date == LastUpdatedServerListTimestamp.Date
                ? "HH:mm"
                : "dd.MM.yyyy HH:mm");
        }
    }

    public bool IsFullyLoaded
    {
        get => _isFullyLoaded;
        set => SetProperty(ref _isFullyLoaded, value);
    }

    public bool IsWorking
    {
        get => _isWorking;
        set => SetProperty(ref _isWorking, value);
    }

    public int Countdown
    {
        get => _countdown;
        set => SetProperty(ref _countdown, value);
    }

    public UpdateServerListStatus UpdateStatus
    {
        get => _updateStatus;
        set => SetProperty(ref _updateStatus, value);
    }

    public string AttemptsMessage
    {
        get => _attemptsMessage;
        set => SetProperty(ref _attemptsMessage, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public bool IsNetworkAvailable
    {
        get => _isNetworkAvailable;
        set => SetProperty(ref _isNetworkAvailable, value);
    }

    public bool LocalNetworkEnabled
    {
        get => _localNetworkEnabled;
        set
        {
            // Only real changes are forwarded as a ChangeSettingsMessage. Initialize loads the
            // saved value into the field directly, so startup does not echo it back.
            if (SetProperty(ref _localNetworkEnabled, value))
            {
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(nameof(LocalNetworkEnabled), value));
            }
        }
    }

    /// <summary>
    /// Must run before the view model is used, because the constructor subscribes to nothing. A
    /// second call would attach the CollectionChanged handler again.
    /// </summary>
    public void Initialize()
    {
        Obfuscations.CollectionChanged += OnObfuscationsChanged;

        WeakReferenceMessenger.Default.Register<DisplayedVpnStateChangedMessage>(this, OnDisplayedVpnStateChanged);
        WeakReferenceMessenger.Default.Register<ServersLoadedMessage>(this, OnLoadedServers);
        WeakReferenceMessenger.Default.Register<NetworkAvailabilityChangedMessage>(this, OnNetworkAvailabilityChanged);
        WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(this, OnAuthStateChanged);
        WeakReferenceMessenger.Default.Register<StatusChangedMessage>(this, OnStatusChanged);
        WeakReferenceMessenger.Default.Register<SettingsChangedMessage>(this, OnSettingsChanged);
        WeakReferenceMessenger.Default.Register<NavigatedMessage>(this, OnNavigated);
        WeakReferenceMessenger.Default.Register<ServersRefreshedMessage>(this, OnServersRefreshed);
        WeakReferenceMessenger.Default.Register<LoadedDefaultProtocolFromFbMessage>(this, OnLoadedDefaultProtocolFromFb);
        WeakReferenceMessenger.Default.Register<TimerTickMessage>(this, OnTimerTick);
        WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, OnLanguageChanged);
        // Written to the field rather than the property, so loading the saved value neither raises
        // PropertyChanged nor sends a ChangeSettingsMessage.
        _localNetworkEnabled = SettingsProvider.Instance.GetSetting<bool>(nameof(LocalNetworkEnabled), true);

        var savedProtocol = (VpnProtocol)SettingsProvider.Instance.GetSetting<byte>("Protocol", (byte)VpnProtocol.WireGuard);
        // Goes through the property setter, which sends a Protocol ChangeSettingsMessage if the
        // mapped protocol differs from SelectedProtocol. SelectedProtocol itself is set only by
        // OnSettingsChanged.
        ProtocolSelectedIndex = GetProtocolIndex(savedProtocol);
        var timestampTicks = SettingsProvider.Instance.GetSetting<long>("LastUpdatedServerListTimestamp", 0L);
        // A stored 0 means no update was ever saved. The timestamp then stays at MinValue, so
        // LastUpdated shows the not-updated text.
        if (timestampTicks > 0)
        {
            LastUpdatedServerListTimestamp = new DateTime(timestampTicks);
        }
    }

    private void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
    {
        AuthState = message.CurrentState;
        switch (message.CurrentState)
        {
            case AuthState.Success:
                // A success that arrives before servers are fully loaded is remembered, so the
                // home-page navigation handler can consume it later.
                _needHandleSuccess = !IsFullyLoaded;
                break;

            case AuthState.Cancel:
                // Cancelling sign-in resets all refresh state. CancelExecute then reads
                // AuthService.State, not this message, to decide IsFullyLoaded.
                CancelExecute();
                break;

            case AuthState.Fail:
            case AuthState.Pending:
            case AuthState.None:
                break;
        }
    }

    private void StartUpdating()
    {
        // Refuses to restart while a countdown is already running, so repeated load or refresh
        // messages do not extend the cooldown.
        if (IsWorking || UpdateStatus == UpdateServerListStatus.Updated)
        {
            return;
        }

        // The Updated status is what OnTimerTick looks for. It also blocks RefreshExecute until
        // the countdown ends and the status returns to None.
        UpdateStatus = UpdateServerListStatus.Updated;
        IsWorking = true;
        _countdownEndTime = DateTimeOffset.Now.AddSeconds(CountdownValue);
        Countdown = CountdownValue;
    }

    private void OnTimerTick(object sender, TimerTickMessage message)
    {
        // Runs on every tick, independently of the countdown check below.
        CheckRefreshConnectedDelay(message.VpnConnectedTime);

        if (_countdownEndTime == DateTimeOffset.MinValue
        || _updateStatus != UpdateServerListStatus.Updated)
        {
            return;
        }

        var remain = _countdownEndTime - DateTimeOffset.Now;
        // Rounding up keeps the display from reaching 0 while time is left: 59.2 seconds remaining
        // shows 60, and 0.3 shows 1. Once the end has passed by 1.5 seconds, Ceiling gives -1,
        // which is clamped to 0.
        var remainingSeconds = (int)Math.Ceiling(remain.TotalSeconds);

        if (remainingSeconds < 0)
            remainingSeconds = 0;

        // Bound properties are set through the synchronization context provider. At zero the
        // countdown is switched off and the status returns to None, which makes refreshing
        // possible again.
        ProviderLocator.SynchronizationContextProvider.Run(() =>
        {
            Countdown = remainingSeconds;

            if (remainingSeconds <= 0)
            {
                _countdownEndTime = DateTimeOffset.MinValue;
                IsWorking = false;
                UpdateStatus = UpdateServerListStatus.None;
            }
        });
    }

    private void CheckRefreshConnectedDelay(DateTimeOffset connectedTime)
    {
        // A background refresh needs a pending request, no background refresh running or already
        // done for this connection, and a server list that ServersService does not yet report as
        // fully loaded.
        if (!_needRefreshServerList
        || _isBackgroundUpdating
        || _isBackgroundUpdated
        || ServiceLocator.ServersService.IsFullyLoaded)
        {
            return;
        }

        // The request is consumed on the first qualifying tick even if the connection is too
        // young. A connection 10 seconds old clears the flag without refreshing, while one 45
        // seconds old refreshes.
        _needRefreshServerList = false;

        var time = DateTimeOffset.Now - connectedTime;

        if (time.TotalSeconds >= 30)
        {
            // Both flags are set before refreshing. The first blocks another background refresh
            // until the VPN state goes inactive; the second is cleared by OnLoadedServers or
            // CancelExecute.
            _isBackgroundUpdated = true;
            _isBackgroundUpdating = true;
            RefreshExecute();
        }
    }

    private void RefreshExecute()
    {
        // A refresh is refused while the provider is already refreshing, while any status other
        // than None is shown (pending, updating or cooldown), or while the kill switch is active.
        if (_serversProvider.IsRefreshing
        || UpdateStatus != UpdateServerListStatus.None
        || ProviderLocator.KillSwitchProvider.IsActive)
        {
            return;
        }

        // The status is set first, and CancelExecute is told not to touch it. Clearing the
        // previous run's countdown and messages therefore does not drop the status back to None.
        UpdateStatus = UpdateServerListStatus.Updating;
        CancelExecute(false);
        _refreshCancellationTokenSource?.Cancel();
        // Each refresh gets a new token source, and the old one is cancelled so an earlier
        // RefreshServers call can stop. CancelExecute cancels this one if the user aborts.
        _refreshCancellationTokenSource = new CancellationTokenSource();
        _serversProvider.RefreshServers(_refreshCancellationTokenSource.Token);
    }

    private void OnLoadedServers(object recipient, ServersLoadedMessage message)
    {
        _isBackgroundUpdating = false;
        // A cancelled sign-in counts as fully loaded, matching CancelExecute.
        IsFullyLoaded = message.IsFullyLoaded || ServiceLocator.AuthService.State == AuthState.Cancel;

        if (IsFullyLoaded)
        {
            _needHandleSuccess = false;
        }

        // Only a load that actually updated the list stamps the time and starts the 60-second
        // cooldown.
        if (message.IsUpdated)
        {
            LastUpdatedServerListTimestamp = DateTime.Now;
            StartUpdating();
        }
    }

    private void OnNetworkAvailabilityChanged(object recipient, NetworkAvailabilityChangedMessage message)
    {
        IsNetworkAvailable = message.NetworkStatus == NetworkStatus.Available;
    }

    private void OnDisplayedVpnStateChanged(object recipient, DisplayedVpnStateChangedMessage message)
    {
        _needUpdateProtocol = message.NewState == VpnState.Connected;

        // An inactive state allows the next connection to run one background refresh again.
        if (!message.NewState.IsActive())
        {
            _isBackgroundUpdated = false;
        }

        CurrentVpnState = message.NewState;

        if (message.NewState == VpnState.Disconnected && _needUpdateProtocol)
        {
            _needUpdateProtocol = false;

            // Re-reads the saved protocol, defaulting to WireGuard when nothing is stored.
            var newProtocol = (VpnProtocol)SettingsProvider.Instance.GetSetting<byte>("Protocol", (byte)VpnProtocol.WireGuard);

            // With the Russian localization, an OpenVPN choice is replaced by WstunnelRuLandWgUdp
            // and that replacement is saved. Other protocols are shown unchanged.
            if (IsRuLocalization && (newProtocol == VpnProtocol.OpenVpnTcp || newProtocol == VpnProtocol.OpenVpnUdp))
            {
                ProtocolSelectedIndex = GetProtocolIndex(VpnProtocol.WstunnelRuLandWgUdp);
                SettingsProvider.Instance.SetSetting("Protocol", (byte)VpnProtocol.WstunnelRuLandWgUdp);
            }
            else
            {
                ProtocolSelectedIndex = GetProtocolIndex(newProtocol);
            }

            ProviderLocator.SynchronizationContextProvider.Run(() =>
            {
                _isAdjustingObfuscations = true;
                Obfuscations.Clear();
                foreach (var obfuscation in ProviderLocator.ObfuscationProvider.Obfuscations)
                {
                    Obfuscations.Add(obfuscation);
                }
                _isAdjustingObfuscations = false;
            });
        }
    }

    private void OnStatusChanged(object recipient, StatusChangedMessage message)
    {
        // Shown only for whitelist progress during a successful sign-in with at least two message
        // lines: the first line becomes the status text and the second the attempts text. Pending
        // also blocks RefreshExecute, which requires None.
        if (message.ProgressStatusType == ProgressStatusType.Whitelist && ServiceLocator.AuthService.State == AuthState.Success && message.Messages.Count > 1)
        {
            UpdateStatus = UpdateServerListStatus.Pending;
            StatusMessage = message.Messages[0];
            AttemptsMessage = message.Messages[1];
        }
    }

    /// <summary>
    /// Cancels the running refresh, stops the countdown, and clears the messages and the success
    /// and background flags. The parameter lets RefreshExecute keep the Updating status it has just
    /// set; the auth-cancel path uses the default and returns to None.
    /// </summary>
    private void CancelExecute(bool needChangeUpdateStatus = true)
    {
        _refreshCancellationTokenSource?.Cancel();
        IsWorking = false;
        _isBackgroundUpdating = false;
        _needHandleSuccess = false;
        _countdownEndTime = DateTimeOffset.MinValue;
        Countdown = 0;

        if (needChangeUpdateStatus)
        {
            UpdateStatus = UpdateServerListStatus.None;
        }

        StatusMessage = string.Empty;
        AttemptsMessage = string.Empty;

        // The page is treated as loaded only when sign-in was cancelled; otherwise this resets
        // IsFullyLoaded to false.
        IsFullyLoaded = ServiceLocator.AuthService.State == AuthState.Cancel;
    }

    private void OnNavigated(object recipient, NavigatedMessage message)
    {
        switch (message.Page)
        {
            // Reaching the home page with a pending success and a network consumes the pending
            // flag. Without a network the flag stays set.
            case PagesEnum.HomePage when _needHandleSuccess && IsNetworkAvailable:
                _needHandleSuccess = false;
                break;

            case PagesEnum.VpnSettings:
                Obfuscations.Clear();
                _isAdjustingObfuscations = true;
                foreach (var obfuscation in ProviderLocator.ObfuscationProvider.Obfuscations)
                {
                    Obfuscations.Add(obfuscation);
                }
                _isAdjustingObfuscations = false;
                break;
        }
    }

    private void OnServersRefreshed(object recipient, ServersRefreshedMessage message)
    {
        StartUpdating();
    }

    private void OnLoadedDefaultProtocolFromFb(object recipient, LoadedDefaultProtocolFromFbMessage message)
    {
        // A default protocol is applied only while disconnected. Otherwise only
        // _needUpdateProtocol is set.
        if (CurrentVpnState == VpnState.Disconnected)
        {
            var targetProtocol = message.Protocol;
            ProviderLocator.SynchronizationContextProvider.Run(() =>
            {
                // Same Russian-localization substitution as elsewhere, but nothing is saved here.
                // The index setter is left to send any change as a message.
                if (IsRuLocalization && (targetProtocol == VpnProtocol.OpenVpnTcp || targetProtocol == VpnProtocol.OpenVpnUdp))
                {
                    ProtocolSelectedIndex = GetProtocolIndex(VpnProtocol.WstunnelRuLandWgUdp);
                }
                else
                {
                    ProtocolSelectedIndex = GetProtocolIndex(message.Protocol);
                }

                _isAdjustingObfuscations = true;
                Obfuscations.Clear();
                foreach (var obfuscation in ProviderLocator.ObfuscationProvider.Obfuscations)
                {
                    Obfuscations.Add(obfuscation);
                }
                _isAdjustingObfuscations = false;
            });
        }
        else
        {
            _needUpdateProtocol = true;
        }
    }

    /// <summary>
    /// Must stay the inverse of the switch in the ProtocolSelectedIndex setter, because index and
    /// protocol are converted back and forth. For example, OpenVpnUdp gives 6, and an unknown
    /// protocol gives 0 (Auto).
    /// </summary>
    private byte GetProtocolIndex(VpnProtocol protocol)
    {
        return protocol switch
        {
            VpnProtocol.Auto => 0,
            VpnProtocol.Xray => 1,
            VpnProtocol.WireGuard => 2,
            VpnProtocol.WstunnelTlsWgTcp => 3,
            VpnProtocol.WstunnelRuLandWgUdp => 4,
            VpnProtocol.OpenVpnTcp => 5,
            VpnProtocol.OpenVpnUdp => 6,
            _ => 0
        };
    }

    private async Task ResetSettingsExecuteAsync()
    {
        // Texts come from application resources, with empty strings when a key is missing.
        var result = await DialogLocator.AttentionDialog.ShowAsync(new CustomDialogParams
        {
            Title = Application.Current.TryFindResource("ResetSettingsTitle")?.ToString() ?? string.Empty,
            Description = Application.Current.TryFindResource("ResetSettingsDescription")?.ToString() ?? string.Empty,
            PrimaryButtonText = Application.Current.TryFindResource("ResetSettingsConfirm")?.ToString() ?? string.Empty,
            SecondaryButtonText = Application.Current.TryFindResource("CancelString")?.ToString() ?? string.Empty
        });

        // Only an explicit Cancel result stops the reset; any other result sends the reset
        // request.
        if (result.OperationResult == OperationResult.Cancel)
        {
            return;
        }

        WeakReferenceMessenger.Default.Send(new RequestToResetSettingsMessage());
    }

    private async Task OpenKillSwitchHelpExecuteAsync()
    {
        await DialogLocator.KillSwitchHelpDialog.ShowAsync(false);
    }

    private void OnLanguageChanged(object recipient, LanguageChangedMessage message)
    {
        ProviderLocator.SynchronizationContextProvider.Run(() =>
        {
            // Only the exact code "ru" enables the Russian localization. If OpenVPN (index 5 or 6)
            // is selected at that moment, the selection moves to index 4, and the setter forwards
            // it as a Protocol change if SelectedProtocol differs.
            IsRuLocalization = message.LanguageCode == "ru";

            if (IsRuLocalization &&
                (ProtocolSelectedIndex == GetProtocolIndex(VpnProtocol.OpenVpnTcp)
                 || ProtocolSelectedIndex == GetProtocolIndex(VpnProtocol.OpenVpnUdp)))
            {
                ProtocolSelectedIndex = GetProtocolIndex(VpnProtocol.WstunnelRuLandWgUdp);
            }
        });
    }

    public byte ProtocolSelectedIndex
    {
        get => _protocolSelectedIndex;
        set
        {
            // Whether the message below is sent depends on SelectedProtocol, not on whether the
            // index changed, so setting the same index again can still send it.
            SetProperty(ref _protocolSelectedIndex, value);

            // Indexes outside 0 to 6 fall back to Xray, whereas GetProtocolIndex maps unknown
            // protocols to 0 (Auto). Index 9, for example, selects Xray.
            var protocol = value switch
            {
                0 => VpnProtocol.Auto,
                1 => VpnProtocol.Xray,
                2 => VpnProtocol.WireGuard,
                3 => VpnProtocol.WstunnelTlsWgTcp,
                4 => VpnProtocol.WstunnelRuLandWgUdp,
                5 => VpnProtocol.OpenVpnTcp,
                6 => VpnProtocol.OpenVpnUdp,
                _ => VpnProtocol.Xray
            };

            // SelectedProtocol is not updated here. It changes only when OnSettingsChanged
            // receives a Protocol settings change, and that handler then realigns the index.
            if (SelectedProtocol != protocol)
            {
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("Protocol", (byte)protocol));
            }
        }
    }

    public VpnProtocol SelectedProtocol
    {
        get => _selectedProtocol;
        set => SetProperty(ref _selectedProtocol, value);
    }

    private void OnObfuscationsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (_isAdjustingObfuscations)
        {
            return;
        }

        // Adding an entry that conflicts with one already present removes the other side. basic_1
        // and basic_2 exclude each other, and awg, awg2 and awg2s4 are mutually exclusive. The
        // branches are tested in order, and only the first match applies.
        if (e is { Action: NotifyCollectionChangedAction.Add, NewItems: not null })
        {
            var added = e.NewItems.OfType<string>().ToList();

            if (added.Contains("basic_2") && Obfuscations.Contains("basic_1"))
            {
                _isAdjustingObfuscations = true;
                // The removal is deferred out of the current CollectionChanged notification,
                // because ObservableCollection can refuse changes made while its own event is
                // being raised. For example, with basic_1 present, adding basic_2 leaves basic_2
                // and sends the remaining names joined with '|'.
                _ = Task.Run(() => ProviderLocator.SynchronizationContextProvider.Run(() =>
                {
                    try
                    {
                        while (Obfuscations.Contains("basic_1"))
                        {
                            Obfuscations.Remove("basic_1");
                        }
                        var obf = string.Join('|', Obfuscations);
                        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("Obfuscations", obf));
                    }
                    finally
                    {
                        // Released in finally, so an exception inside the edit cannot leave every
                        // later edit ignored.
                        _isAdjustingObfuscations = false;
                    }
                }));
                return;
            }
            else if (added.Contains("basic_1") && Obfuscations.Contains("basic_2"))
            {
                _isAdjustingObfuscations = true;
                _ = Task.Run(() => ProviderLocator.SynchronizationContextProvider.Run(() =>
                {
                    try
                    {
                        while (Obfuscations.Contains("basic_2"))
                        {
                            Obfuscations.Remove("basic_2");
                        }
                        var obf = string.Join('|', Obfuscations);
                        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("Obfuscations", obf));
                    }
                    finally
                    {
                        _isAdjustingObfuscations = false;
                    }
                }));
                return;
            }
            else if (added.Contains("awg2") && (Obfuscations.Contains("awg") || Obfuscations.Contains("awg2s4")))
            {
                _isAdjustingObfuscations = true;
                // Example: with awg present, adding awg2 removes awg and keeps awg2.
                _ = Task.Run(() => ProviderLocator.SynchronizationContextProvider.Run(() =>
                {
                    try
                    {
                        while (Obfuscations.Contains("awg"))
                        {
                            Obfuscations.Remove("awg");
                        }
                        while (Obfuscations.Contains("awg2s4"))
                        {
                            Obfuscations.Remove("awg2s4");
                        }
                        var obf = string.Join('|', Obfuscations);
                        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("Obfuscations", obf));
                    }
                    finally
                    {
                        _isAdjustingObfuscations = false;
                    }
                }));
                return;
            }
            else if (added.Contains("awg") && (Obfuscations.Contains("awg2") || Obfuscations.Contains("awg2s4")))
            {
                _isAdjustingObfuscations = true;
                // Example: a list holding awg2s4 that gains awg ends with awg in its place.
                _ = Task.Run(() => ProviderLocator.SynchronizationContextProvider.Run(() =>
                {
                    try
                    {
                        while (Obfuscations.Contains("awg2"))
                        {
                            Obfuscations.Remove("awg2");
                        }
                        while (Obfuscations.Contains("awg2s4"))
                        {
                            Obfuscations.Remove("awg2s4");
                        }
                        var obf = string.Join('|', Obfuscations);
                        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("Obfuscations", obf));
                    }
                    finally
                    {
                        _isAdjustingObfuscations = false;
                    }
                }));
                return;
            }
            else if (added.Contains("awg2s4") && (Obfuscations.Contains("awg") || Obfuscations.Contains("awg2")))
            {
                _isAdjustingObfuscations = true;
                _ = Task.Run(() => ProviderLocator.SynchronizationContextProvider.Run(() =>
                {
                    try
                    {
                        while (Obfuscations.Contains("awg"))
                        {
                            Obfuscations.Remove("awg");
                        }
                        while (Obfuscations.Contains("awg2"))
                        {
                            Obfuscations.Remove("awg2");
                        }
                        var obf = string.Join('|', Obfuscations);
                        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("Obfuscations", obf));
                    }
                    finally
                    {
                        _isAdjustingObfuscations = false;
                    }
                }));
                return;
            }
        }
        else if (e is { Action: NotifyCollectionChangedAction.Remove, OldItems: not null })
        {
            var removed = e.OldItems.OfType<string>().ToList();
            // Entries the provider forbids disabling are collected and put back. A removal of
            // allowed entries falls through to the common save step below.
            var forbiddenToRemove = removed.Where(r => ProviderLocator.ObfuscationProvider.IsDisableObfuscationForbidden(r)).ToList();

            if (forbiddenToRemove.Any())
            {
                _isAdjustingObfuscations = true;
                _ = Task.Run(() => ProviderLocator.SynchronizationContextProvider.Run(() =>
                {
                    try
                    {
                        // Only entries still missing are re-added, so a repeated removal event
                        // cannot duplicate them. These re-adds are guarded, so nothing is sent.
                        foreach (var item in forbiddenToRemove.Where(item => !Obfuscations.Contains(item)).ToList())
                        {
                            Obfuscations.Add(item);
                        }
                    }
                    finally
                    {
                        _isAdjustingObfuscations = false;
                    }
                }));
                return;
            }
        }

        // Reached by conflict-free adds, allowed removals and other actions such as Reset.
        // OldItems is null for adds and resets, which gives an empty name to the provider's check.
        var removedItem = e.OldItems?.OfType<string>().ToList().FirstOrDefault() ?? string.Empty;

        if (ProviderLocator.ObfuscationProvider.IsDisableObfuscationForbidden(removedItem))
        {
            return;
        }

        if (!_isAdjustingObfuscations && Obfuscations.Any())
        {
            _isAdjustingObfuscations = true;
            var obfuscations = string.Join('|', Obfuscations);
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("Obfuscations", obfuscations));
        }
    }

    private void OnSettingsChanged(object recipient, SettingsChangedMessage message)
    {
        switch (message.Key)
        {
            case "Obfuscations":
                {
                    if (message.Value is string newObfuscationsStr)
                    {
                        if (ServiceLocator.VpnService.CurrentState != VpnState.Disconnected)
                        {
                            return;
                        }

                        // A raised guard means this value is taken as the result of this class's
                        // own send, so it is consumed once instead of being applied.
                        if (_isAdjustingObfuscations)
                        {
                            _isAdjustingObfuscations = false;
                            return;
                        }

                        _isAdjustingObfuscations = true;
                        if (!string.IsNullOrEmpty(newObfuscationsStr))
                        {
                            // Empty segments are dropped, so "awg||basic_2" becomes awg and
                            // basic_2. The rebuild is deferred onto the synchronization context,
                            // and the guard stays raised until it finishes so the rebuild is not
                            // sent back.
                            var newObfuscations = newObfuscationsStr.Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();
                            _ = Task.Run(() => ProviderLocator.SynchronizationContextProvider.Run(() =>
                            {
                                try
                                {
                                    Obfuscations.Clear();
                                    foreach (var item in newObfuscations)
                                    {
                                        Obfuscations.Add(item);
                                    }
                                }
                                finally
                                {
                                    _isAdjustingObfuscations = false;
                                }
                            }));
                        }
                        else
                        {
                            // An empty string leaves the current list unchanged and only releases
                            // the guard.
                            _isAdjustingObfuscations = false;
                        }
                    }

                    break;
                }

            case "Protocol":
                {
                    // Only a byte that names a defined VpnProtocol is accepted; values of any
                    // other type are ignored.
                    if (message.Value is byte protocolByte && Enum.IsDefined(typeof(VpnProtocol), protocolByte))
                    {
                        var vpnProtocol = (VpnProtocol)protocolByte;
                        ProviderLocator.SynchronizationContextProvider.Run(() =>
                        {
                            var targetProtocol = vpnProtocol;
                            // The Russian localization replaces an OpenVPN value with
                            // WstunnelRuLandWgUdp and saves that replacement. An incoming
                            // OpenVpnTcp thus ends with SelectedProtocol set to
                            // WstunnelRuLandWgUdp and index 4.
                            if (IsRuLocalization && (vpnProtocol == VpnProtocol.OpenVpnTcp || vpnProtocol == VpnProtocol.OpenVpnUdp))
                            {
                                targetProtocol = VpnProtocol.WstunnelRuLandWgUdp;
                            }

                            if (SelectedProtocol != targetProtocol)
                            {
                                SelectedProtocol = targetProtocol;
                                if (targetProtocol != vpnProtocol)
                                {
                                    SettingsProvider.Instance.SetSetting("Protocol", (byte)VpnProtocol.WstunnelRuLandWgUdp);
                                }
                                RefreshObfuscations();
                            }

                            // The index is aligned last, so the setter sees the new
                            // SelectedProtocol and sends no further Protocol message.
                            var protocolIndex = GetProtocolIndex(SelectedProtocol);
                            if (protocolIndex != ProtocolSelectedIndex)
                            {
                                ProtocolSelectedIndex = protocolIndex;
                            }
                        });
                    }

                    break;
                }
        }
    }

    private void RefreshObfuscations()
    {
        if (Constants.SupportedObfuscations.TryGetValue(_selectedProtocol, out var obfs) && obfs.Any() && !ProviderLocator.ObfuscationProvider.AnyObfuscation(obfs.ToArray()))
        {
            if (SelectedProtocol == VpnProtocol.WstunnelTlsWgTcp)
            {
                var lastObfuscation = obfs.Last();
                if (!Obfuscations.Contains(lastObfuscation))
                {
                    Obfuscations.Add(lastObfuscation);
                }
            }
            else
            {
                var latest = obfs.First();
                if (!Obfuscations.Contains(latest))
                {
                    Obfuscations.Add(latest);
                }
            }
        }
    }

    private async Task OpenObfuscationModalExecuteAsync()
    {
        await DialogLocator.ObfuscationHelpDialog.ShowAsync(false);
    }
}
