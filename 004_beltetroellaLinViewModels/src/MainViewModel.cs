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
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Windows;
using VpnManager.Abstracts.Entities;
using VpnProtocol = beltetro.ellaLin.Models.Enums.VpnProtocol;

namespace beltetro.ellaLin.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Holds the composed status line. It stays empty until a call to UpdateStatusText gets past
    /// that method's guards.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    private string _statusText = string.Empty;

    /// <summary>
    /// Mirrors the state carried by the most recent AuthStateChangedMessage.
    /// </summary>
    [ObservableProperty]
    private AuthState _currentAuthState;

    #region Constructor & Init

    /// <summary>
    /// Must run before this instance receives any messages. Registering the same instance twice for
    /// a message type is rejected by the messenger. The final rebuild has an effect only if the
    /// language setting already exists.
    /// </summary>
    public void Initialize()
    {
        WeakReferenceMessenger.Default.Register<ServersLoadedMessage>(this, OnLoadedServersMessage);
        WeakReferenceMessenger.Default.Register<SettingsChangedMessage>(this, OnChangedSettings);
        WeakReferenceMessenger.Default.Register<OnboardingSkippedMessage>(this, OnboardingSkipped);
        WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(
            this,
            OnAuthStateChanged
        );
        WeakReferenceMessenger.Default.Register<RequestSentMessage>(this, OnRequestSent);
        WeakReferenceMessenger.Default.Register<IpReceivedMessage>(this, OnIpReceived);
        WeakReferenceMessenger.Default.Register<NavigatedMessage>(this, OnNavigated);
        WeakReferenceMessenger.Default.Register<DisplayedVpnStateChangedMessage>(this, OnDisplayedVpnStateChanged);
        WeakReferenceMessenger.Default.Register<SelectedCodeChangedMessage>(this, OnSelectedCodeChanged);
        WeakReferenceMessenger.Default.Register<AutoConnectAttemptMessage>(this, OnAutoConnectAttempt);

        UpdateStatusText();
    }
    #endregion

    #region Fields

    /// <summary>
    /// Set the first time the no-network dialog is shown and never reset, so that dialog appears at
    /// most once per instance.
    /// </summary>
    private bool _isNetworkAvailabilityDialogShown;
    /// <summary>
    /// Outcome of the last RequestSentMessage. It is rendered as "on" or "off" at the next rebuild.
    /// </summary>
    private bool _isRequestSuccessful;
    /// <summary>
    /// Records that a rebuild was skipped while the VPN was busy; OnDisplayedVpnStateChanged
    /// replays it.
    /// </summary>
    private bool _needUpdateStatusText;

    /// <summary>
    /// Kept so that a later region change can dismiss the dialog. It stays null until onboarding is
    /// skipped with no region set.
    /// </summary>
    private IAttentionDialog _regionAttentionDialog;
    /// <summary>
    /// Non-null only while an auto-connect run is in progress. It lets rebuilds proceed even when
    /// the VPN is not Disconnected and adds the attempt counter to the protocol segment.
    /// </summary>
    private AutoConnectAttemptMessage? _currentAutoConnectAttempt;

    private readonly SettingsProvider _settingsProvider = SettingsProvider.Instance;

    /// <summary>
    /// Only addresses reported by the server are stored here, so the copy command copies an empty
    /// string until one arrives.
    /// </summary>
    private string _ipAddress = string.Empty;
    private string _versionLabel = string.Empty;
    private string _lastSuccessfulAutoDisplayCode = string.Empty;

    #endregion

    #region Public properties
    /// <summary>
    /// Recomputed on every rebuild from the app version, group number and first letter of the
    /// region.
    /// </summary>
    public string VersionLabel
    {
        get => _versionLabel;
        set => SetProperty(ref _versionLabel, value);
    }

    #endregion

    #region Commands

    /// <summary>
    /// Generates CopyIpAddressCommand. After copying, it sends an info notification with the
    /// localized "copied" text, or an empty string if the resource is missing.
    /// </summary>
    [RelayCommand]
    private void CopyIpAddress()
    {
        Clipboard.SetText(_ipAddress);
        WeakReferenceMessenger.Default.Send(
            new ShowNotificationMessage(
                Application.Current.TryFindResource(Keys.CopiedString)?.ToString() ?? string.Empty,
                NotificationType.Info
            )
        );
    }

    #endregion

    #region Private methods

    private void OnLoadedServersMessage(object recipient, ServersLoadedMessage message)
    {
        UpdateStatusText();
    }

    /// <summary>
    /// Pass force to rebuild even while connected. OnAutoConnectAttempt does this after a
    /// successful run because the deferral guard would otherwise skip the rebuild.
    /// </summary>
    private void UpdateStatusText(bool force = false)
    {
        // No language setting means settings are not initialised yet, so nothing is built and
        // nothing is deferred.
        if (!_settingsProvider.SettingExists<string>(Keys.CurrentLanguage))
        {
            return;
        }

        // Deferral applies only when not forced, the VPN state is not Disconnected and no
        // auto-connect attempt is active; the flag makes the rebuild happen later.
        if (
                    !force
            && ServiceLocator.VpnService.CurrentState != VpnState.Disconnected
                    && _currentAutoConnectAttempt == null)
        {
            _needUpdateStatusText = true;
            return;
        }

        var region = _settingsProvider.GetSetting<string>(Keys.Region)!;
        // Only the first character of the region goes into the version label; an empty region
        // contributes '\0'.
        var regionSmall = region.Length > 0 ? region[0] : '\0';

        var codeTimeRemaining = string.Empty;
        var notFullyLoaded = string.Empty;
        var authService = ServiceLocator.AuthService;

        // The code time and the "!" marker appear only when authorized. If no available code
        // matches the selected one, ac is null and the segment is just ", ". The "!" means the
        // server list is not fully loaded.
        if (authService.State == AuthState.Authorized)
        {
            var code = authService.GetSelectedCode();
            var ac = authService.AvailableCodes.FirstOrDefault(c =>
                                    c.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
            codeTimeRemaining = $"{ac?.GetTimeRemainingString(ac.RemainingTimeSpan)}, ";
            notFullyLoaded = ServiceLocator.ServersService.IsFullyLoaded ? "" : "!";
        }

        var lastUpdated = ServiceLocator.ServersService.LastUpdatedServerListDateTime;

        var lastServersUpdatedLabel = string.Empty;

        // A date of DateTime.MinValue means the list was never updated, so the label is left
        // empty. Otherwise today's updates show only the time, and older ones show date and time.
        if (lastUpdated.Date != DateTime.MinValue)
        {
            lastServersUpdatedLabel =
                        lastUpdated.Date == DateTime.Now.Date
                            ? lastUpdated.ToString(@"HH\:mm")
                            : lastUpdated.ToString(@"MM/dd/yyyy HH\:mm");

            lastServersUpdatedLabel = ": " + lastServersUpdatedLabel;
        }

        var isSuccessful = _isRequestSuccessful ? "on" : "off";
        var protobf = GetProtocolObfuscationString();
        // A group number of -1 means none. Otherwise the group is shown as a letter counted from
        // 'a', so group 2 with a region starting with 'e' gives "<version>.wce".
        var groupNumber = _settingsProvider.GetSetting<int>(Keys.GroupNumber, -1);

        VersionLabel =
            groupNumber != -1
            ? $"{Constants.AppVersion}.w{(char)('a' + groupNumber)}{regionSmall}"
            : $"{Constants.AppVersion}.w{regionSmall}";

        // The result looks like "<time>, wg: awg, on: 14:05!, <version>". Every segment except the
        // version label may be empty.
        StatusText =
            $"{codeTimeRemaining}{protobf}{isSuccessful}{lastServersUpdatedLabel}{notFullyLoaded}, {VersionLabel}";
    }

    private void OnChangedSettings(object recipient, SettingsChangedMessage message)
    {
        if (
            message.Key.Equals(Keys.CurrentLanguage)
            || message.Key.Equals(Keys.SelectedCodeExpires)
            || message.Key.Equals(Keys.Protocol)
            || message.Key.Equals(Keys.GroupNumber)
            || message.Key.Equals(Keys.Region)
            || message.Key.StartsWith("Obf")
        )
        {
            UpdateStatusText();
        }

        // A region that is set and not blank dismisses the region attention dialog, if one was
        // shown, on the synchronization context.
        if (message.Key.Equals(Keys.Region) &&
            message.Value is string region &&
            !string.IsNullOrWhiteSpace(region))
        {
            ProviderLocator.SynchronizationContextProvider.Run(() =>
            {
                _regionAttentionDialog?.Dismiss();
            });
        }
    }

    private void OnboardingSkipped(object recipient, OnboardingSkippedMessage message)
    {
        // The dialog asks the user to complete region settings, so it is shown only when no region
        // is set and the network is connected.
        var region = _settingsProvider.GetSetting<string>(Keys.Region);
        if (string.IsNullOrWhiteSpace(region) &&
            ProviderLocator.NetworkProvider.NetworkStatus == NetworkStatus.Connected)
        {
            ProviderLocator.SynchronizationContextProvider.Run(async () =>
            {
                // The dialog is stored before awaiting, so a region change while it is open can
                // dismiss it through OnChangedSettings.
                _regionAttentionDialog = DialogLocator.AttentionDialog;
                await _regionAttentionDialog.ShowAsync(new CustomDialogParams
                {
                    Title = Application.Current.TryFindResource(Keys.AttentionString)?.ToString() ?? string.Empty,
                    Description = Application.Current.TryFindResource(Keys.RegionSettingsCompletedString)?.ToString() ?? string.Empty
                });
            });
        }
    }

    private void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
    {
        CurrentAuthState = message.CurrentState;
        // Only the Authorized state triggers a rebuild. Other states leave the previous code
        // segment in place until the next rebuild.
        if (CurrentAuthState == AuthState.Authorized)
        {
            UpdateStatusText();
        }
    }

    private void OnRequestSent(object recipient, RequestSentMessage message)
    {
        // Does not rebuild. The new value shows up the next time the status text is built.
        _isRequestSuccessful = message.IsSuccess;
    }

    private void OnIpReceived(object recipient, IpReceivedMessage message)
    {
        // Addresses from any other source are ignored, so _ipAddress keeps the last one from the
        // server.
        if (message.State != IpReceivedState.FromServer)
        {
            return;
        }

        _ipAddress = message.IpAddress;
    }

    /// <summary>
    /// Returns the protocol segment with a trailing ", ", or an empty string when the protocol
    /// matches none of the cases.
    /// </summary>
    private string GetProtocolObfuscationString()
    {
        var protobfString = string.Empty;
        // The protocol is stored as a byte. A value with no matching case leaves the string empty,
        // so neither a segment nor a comma is added.
        var protocol = (VpnProtocol)_settingsProvider.GetSetting<byte>(Keys.Protocol);
        var obfProvider = ProviderLocator.ObfuscationProvider;

        switch (protocol)
        {
            case VpnProtocol.Pptp:
                protobfString = "l2";
                break;
            case VpnProtocol.IKEv2:
                protobfString = "pp";
                break;
            case VpnProtocol.WireGuard:
                // Checked from most to least specific, so only one WireGuard label is produced
                // even if several modes are enabled.
                if (obfProvider.AnyObfuscation(VpnObfuscation.Awg2_Single))
                {
                    protobfString = "wg: awg2s4";
                }
                else if (obfProvider.AnyObfuscation(VpnObfuscation.Awg2))
                {
                    protobfString = "wg: awg2";
                }
                else if (obfProvider.AnyObfuscation(VpnObfuscation.Awg))
                {
                    protobfString = "wg: awg";
                }
                else
                {
                    protobfString = "wg";
                }
                break;
            case VpnProtocol.OpenVpn:
            case VpnProtocol.OpenVpnTcp:
                var isUdp = protocol == VpnProtocol.OpenVpn;
                // "ou" stands for OpenVPN over UDP and "ot" for TCP. The colon is always added,
                // and flags follow in fixed order, so TCP with basic 1 and chameleon 1 gives
                // "ot:b1c1" and no flags gives "ou:".
                var stringBuilder = new StringBuilder(isUdp ? "ou" : "ot");
                stringBuilder.Append(':');

                if (obfProvider.AnyObfuscation(VpnObfuscation.BasicObfus_1))
                {
                    stringBuilder.Append("b1");
                }

                if (obfProvider.AnyObfuscation(VpnObfuscation.BasicObfus_2))
                {
                    stringBuilder.Append("b2");
                }

                // c1 and ws are reported only for TCP, and c2 only for UDP.
                if (!isUdp)
                {
                    if (obfProvider.AnyObfuscation(VpnObfuscation.Chameleon_1))
                    {
                        stringBuilder.Append("c1");
                    }

                    if (obfProvider.AnyObfuscation(VpnObfuscation.PureWSObfus))
                    {
                        stringBuilder.Append("ws");
                    }
                }
                else
                {
                    if (obfProvider.AnyObfuscation(VpnObfuscation.Chameleon_2))
                    {
                        stringBuilder.Append("c2");
                    }
                }

                protobfString = stringBuilder.ToString();
                break;

            case VpnProtocol.XRay:
                protobfString = obfProvider.AnyObfuscation(VpnObfuscation.Vless)
                    ? "xr: vl"
                    : "xr";
                break;
            case VpnProtocol.Auto:
                // The remembered successful code is shown only while the VPN state is Connected;
                // otherwise plain "auto" is shown.
                protobfString = !string.IsNullOrEmpty(_lastSuccessfulAutoDisplayCode)
                    && ServiceLocator.VpnService.CurrentState == VpnState.Connected
                    ? $"{_lastSuccessfulAutoDisplayCode}(auto)"
                    : "auto";
                break;
        }

        if (!string.IsNullOrEmpty(protobfString))
        {
            // During a run, the counter is appended; for example, attempt 2 of 5 turns "ou:b1"
            // into "ou:b1(auto) 2/5".
            if (_currentAutoConnectAttempt != null)
            {
                protobfString = $"{protobfString}(auto) {_currentAutoConnectAttempt.CurrentAttempt}/{_currentAutoConnectAttempt.TotalAttempts}";
            }

            protobfString += ", ";
        }

        return protobfString;
    }

    /// <summary>
    /// Async void because it is a message handler. Only navigation to the main page is considered,
    /// and the no-network dialog is shown at most once.
    /// </summary>
    private async void OnNavigated(object recipient, NavigatedMessage message)
    {
        if (message.Page == PagesEnum.Main)
        {
            var networkProvider = ProviderLocator.NetworkProvider;

            if (networkProvider.NetworkStatus != NetworkStatus.Connected &&
                !_isNetworkAvailabilityDialogShown)
            {
                // The flag is set before the await, so navigating again while the dialog is open
                // does not open a second one.
                _isNetworkAvailabilityDialogShown = true;

                var attentionDialog = DialogLocator.AttentionDialog;
                await attentionDialog.ShowAsync(new CustomDialogParams
                {
                    Title = Application.Current.TryFindResource(Keys.AttentionString)?.ToString() ?? string.Empty,
                    Description = Application.Current.TryFindResource(Keys.NoInternetAccessString)?.ToString() ?? string.Empty,
                    PrimaryButtonText = Application.Current.TryFindResource(Keys.OkString)?.ToString() ?? string.Empty
                });
            }
        }
    }

    private void OnDisplayedVpnStateChanged(object recipient, DisplayedVpnStateChangedMessage message)
    {
        // A rebuild deferred by UpdateStatusText runs once the displayed state is Disconnected,
        // and the flag is cleared first so it runs only once.
        if (message.NewState == VpnState.Disconnected && _needUpdateStatusText)
        {
            _needUpdateStatusText = false;
            UpdateStatusText();
        }
    }

    private void OnSelectedCodeChanged(object recipient, SelectedCodeChangedMessage message)
    {
        UpdateStatusText();
    }

    private void OnAutoConnectAttempt(object recipient, AutoConnectAttemptMessage message)
    {
        // A finished message clears the active attempt. An unfinished one is kept for the counter
        // in the protocol segment.
        _currentAutoConnectAttempt = message.IsFinished ? null : message;

        // A finished run with a non-zero attempt is treated as successful. Its code is remembered
        // and the rebuild is forced, because the state is likely no longer Disconnected and the
        // attempt was just cleared.
        if (message.IsFinished && message.CurrentAttempt > 0)
        {
            _lastSuccessfulAutoDisplayCode = BuildSuccessfulAutoCode(message);
            UpdateStatusText(force: true);
        }
        else
        {
            UpdateStatusText();
        }
    }

    private static string BuildSuccessfulAutoCode(AutoConnectAttemptMessage message)
    {
        var shortCodes = string.Join(
            "",
            message.ObfuscationCodes
                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(MapObfuscationToShortCode));

        return string.IsNullOrEmpty(shortCodes)
            ? message.ProtocolCode
            : $"{message.ProtocolCode}:{shortCodes}";
    }

    /// <summary>
    /// Matching is case-sensitive on the trimmed value. Unknown values are returned as given,
    /// without trimming.
    /// </summary>
    private static string MapObfuscationToShortCode(string obfuscation) =>
        obfuscation.Trim() switch
        {
            "awg" => "awg",
            "awg2" => "awg2",
            "chameleon_1" => "c1",
            "chameleon_2" => "c2",
            "pure_ws" => "ws",
            "basic_1" => "b1",
            "basic_2" => "b2",
            "Vless" => "vl",
            _ => obfuscation
        };
    #endregion
}
