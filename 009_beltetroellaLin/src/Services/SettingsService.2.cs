/*
 * Keeps the app's connection and update settings in step with a Firebase Remote Config fetch. When
 * the fetch fails it falls back to the config cached in memory, then the copy on disk, then
 * hard-coded defaults. CheckAndUpdateSettings throttles calls to LoadSettingsAsync, which resolves
 * the region, fetches through GetRemoteConfigAsync and hands the result to
 * SyncDefaultSettingsAsync. Its finally block then fills in the API domain, group number and
 * website domain if any is still missing. Most changes go out as ChangeSettingsMessage or
 * SettingsChangedMessage on the weak-reference messenger, not as direct writes. The static
 * semaphore and first-fetch flag are shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using beltetro.ellaLin.Infrastructure.Helpers;
using beltetro.ellaLin.Infrastructure.Utils;
using beltetro.ellaLin.Helpers;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Infrastructure.Models;
using beltetro.ellaLin.Infrastructure.Models.RemoteConfig;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Settings;
using beltetro.ellaLin.ViewModels;
using beltetro.ellaLin.ViewModels.SettingsPage.VpnProxySettings;

namespace beltetro.ellaLin.Services;

public class SettingsService : ViewModelBase, ISettingsService
{
    private readonly ILogger _logger = ServiceLocator.Logger;

    #region Constants

    /// <summary>
    /// Each pattern is filled with a region code by string.Format in GetValueParameter or
    /// GetValueParameters. For example, KillSwitchParamsKeyPattern with region "ru" gives the
    /// remote key "killswitch_wind_ru".
    /// </summary>
    private const string GroupNamePattern = "settings_windows_{0}";
    private const string KillSwitchParamsKeyPattern = "killswitch_wind_{0}";
    private const string MaxPaddingParamsKeyPattern = "max_padding_wind_{0}";
    private const string VpnParamsKeyPattern = "default_params_windows_checkbox_{0}";
    private const string UpdateParamsKeyPattern = "remote_update_windows_{0}";
    private const string ServersByRequestParamsKeyPattern = "servers_by_request_windows_{0}";
    private const string RemoteConfigWindowsDomPattern = "remote_config_windows_dom_{0}";
    /// <summary>
    /// Used instead of RemoteConfigWindowsDomPattern only when the region is exactly "ru", both in
    /// SetRegionAsync and in SyncDefaultSettingsAsync.
    /// </summary>
    private const string RemoteConfigWindowsDomRuPattern = "remote_config_windows_dom_3_3_214_{0}";
    private const string RemoteSiteUrlPattern = "remote_siteURL_windows_{0}";
    private const string AutoConnectPriorityKeyPattern = "autoconnect_priority_windows_{0}";
    private const string AutoUpdateParamsKeyPattern = "autoupdate_windows_{0}";
    /// <summary>
    /// Minutes, not seconds. The constructor and CheckAndUpdateSettings both add it with AddMinutes
    /// to set the earliest next fetch.
    /// </summary>
    private const int DelayLoadSettings = 3;
    private const int CacheValiditySeconds = 3600; // 1 hour
    /// <summary>
    /// Base of the exponential cooldown after rate limiting. The cooldown is 120 × 2^min(n−1, 4)
    /// seconds for n consecutive rate-limit failures: 120, 240, 480, 960, then at most 1920.
    /// </summary>
    private const int RateLimitBackoffSeconds = 120; // 2 minutes base cooldown on rate limit

    /// <summary>
    /// One static client for every instance, so all fetches share its connections. A request that
    /// runs past 10 seconds throws, which GetRemoteConfigAsync catches and treats like any other
    /// failed attempt.
    /// </summary>
    private static readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };

    #endregion

    /// <summary>
    /// Throttle gate read by CheckAndUpdateSettings. The constructor sets it three minutes ahead,
    /// so the first throttled load cannot start sooner.
    /// </summary>
    private DateTimeOffset _nextUpdateCheckTime = DateTimeOffset.MinValue;
    private DateTimeOffset _lastSuccessfulFetch = DateTimeOffset.MinValue;
    private DateTimeOffset _rateLimitBackoffUntil = DateTimeOffset.MinValue;
    /// <summary>
    /// Counts rate-limit outcomes with no successful fetch in between. A successful HTTP exchange
    /// resets it to zero, and its value sets the exponent of the backoff.
    /// </summary>
    private int _consecutiveRateLimitErrors;
    private readonly System.Timers.Timer _debounceTimer;
    private string _apiDomain = string.Empty;
    /// <summary>
    /// Static and created with one slot. SyncDefaultSettingsAsync takes it with a zero timeout, so
    /// a second concurrent sync returns at once instead of waiting.
    /// </summary>
    private static readonly SemaphoreSlim LoadingSemaphore = new(1, 1);
    /// <summary>
    /// Static, so the extended retry schedule is offered at most once per process, even if several
    /// instances exist.
    /// </summary>
    private static bool _isFirstFetchInSession = true;
    /// <summary>
    /// Last config received or applied. It is the first fallback when a fetch is rate limited,
    /// fails, or reports NO_CHANGE, before the copy on disk is read.
    /// </summary>
    private RemoteConfigResponse? _cachedResponse;

    public List<ServerByRequest> ServersByRequest { get; } = [];

    private VpnProtocol _selectedProtocol;
    private Encryption _selectedEncryption;
    private KillSwitchMode _killSwitchMode;
    private AutoconnectMode _autoconnectMode;
    private short _maxPadding;
    private string _dnsServer;
    private bool _systemLaunch;
    private bool _minimizeOnConnect;

    public Encryption SelectedEncryption
    {
        get => _selectedEncryption;
        set
        {
            // The equality check keeps repeated assignments of the same value from sending
            // duplicate settings messages.
            if (_selectedEncryption != value)
            {
                _selectedEncryption = value;
                OnPropertyChanged(nameof(SelectedEncryption));
                // The message key is the enum type name "Encryption", matching the key
                // SetDefaultSettings checks with IsSettingExists.
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(nameof(Encryption), (byte)value));
            }
        }
    }

    public KillSwitchMode KillSwitchMode
    {
        get => _killSwitchMode;
        set
        {
            if (_killSwitchMode != value)
            {
                ServiceLocator.Logger.LogInformation($"Set new KillSwitch Mode: {value}");
                _killSwitchMode = value;
                OnPropertyChanged(nameof(KillSwitchMode));
                // Sent under the key "KillSwitch", the same key SetDefaultSettings tests for
                // existence.
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("KillSwitch", (byte)_killSwitchMode));
            }
        }
    }

    public AutoconnectMode AutoconnectMode
    {
        get => _autoconnectMode;
        set
        {
            if (_autoconnectMode != value)
            {
                _autoconnectMode = value;
                OnPropertyChanged(nameof(AutoconnectMode));
                // Round-trips the value through its string form. Both a defined name and a bare
                // number parse back to the same value, so the byte sent equals the new mode.
                Enum.TryParse<AutoconnectMode>(_autoconnectMode.ToString(), out AutoconnectMode autoConnectMode);
                var autoConnect = (byte)autoConnectMode;
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("Autoconnect", autoConnect));
            }
        }
    }

    public string ApiDomain
    {
        // The getter reads the stored ApiDomain setting and ignores the backing field. What
        // callers see depends on whatever persists the ChangeSettingsMessage or SetSetting writes
        // made elsewhere in this class.
        get => SettingsProvider.Instance.GetSetting<string>(nameof(ApiDomain), string.Empty);
        set
        {
            // The field is set only while it is still blank and the new value is non-blank. Once
            // filled, later assignments leave it unchanged.
            if (!string.IsNullOrWhiteSpace(value) && string.IsNullOrWhiteSpace(_apiDomain) && !_apiDomain.Equals(value))
                _apiDomain = value;
        }
    }

    public string WebsiteDomain { get; set; }

    public string DnsServer
    {
        get => _dnsServer;
        set
        {
            // This setter raises no PropertyChanged. It only sends the settings message, and only
            // when the string actually differs.
            if (_dnsServer != value)
            {
                _dnsServer = value;
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(nameof(DnsServer), value));
            }
        }
    }

    public short MaxPadding
    {
        get => _maxPadding;
        // Private, so the value changes only through SetMaxPadding or a developer-mode message,
        // both of which can apply the developer override.
        private set
        {
            if (_maxPadding != value)
            {
                _maxPadding = value;
                OnPropertyChanged(nameof(MaxPadding));
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(nameof(MaxPadding), _maxPadding));
            }
        }
    }

    /// <summary>
    /// Seeds the backing fields straight from Properties.Settings, without the property setters, so
    /// construction itself sends no change messages.
    /// </summary>
    public SettingsService()
    {
        // Delays the first throttled load by three minutes. A caller that wants a fetch at startup
        // must call LoadSettingsAsync directly.
        _nextUpdateCheckTime = DateTimeOffset.Now.AddMinutes(DelayLoadSettings);
        _selectedProtocol = (VpnProtocol)Properties.Settings.Default.Protocol;
        _selectedEncryption = (Encryption)Properties.Settings.Default.Encryption;
        _killSwitchMode = (KillSwitchMode)Properties.Settings.Default.KillSwitch;
        _autoconnectMode = (AutoconnectMode)Properties.Settings.Default.Autoconnect;
        _dnsServer = Properties.Settings.Default.DnsServer;
        _maxPadding = Properties.Settings.Default.MaxPadding;
        _systemLaunch = Properties.Settings.Default.SystemLaunch;
        _minimizeOnConnect = Properties.Settings.Default.MinimizeOnConnect;

        // Weak registration ties the handlers to this instance without the messenger keeping it
        // alive.
        WeakReferenceMessenger.Default.Register<DeveloperModeSettingsChangedMessage>(this, OnDeveloperModeSettingsChanged);
        WeakReferenceMessenger.Default.Register<RequestToResetSettingsMessage>(this, OnRequestToResetSettings);
    }

    /// <summary>
    /// Writes a default for each setting that has no stored value, or for every one when isForce is
    /// true. The non-short-circuit | just evaluates both sides, so the result matches ||. Defaults
    /// go through setters, the automation view model, or messages, so each path sends its own
    /// change notification.
    /// </summary>
    public void SetDefaultSettings(bool isForce = false)
    {
        AutomationViewModel viewModel = ViewModelLocator.AutomationViewModel;

        _logger.LogInformation("Applying default settings.");

        // Encryption
        if (!SettingsProvider.Instance.IsSettingExists<byte>(nameof(Encryption)) | isForce)
        {
            // Goes through the property setter, so the message is sent only if the current field
            // differs from Chacha20.
            SelectedEncryption = Encryption.Chacha20;
        }

        // KillSwitch
        if (!SettingsProvider.Instance.IsSettingExists<byte>("KillSwitch") | isForce)
        {
            KillSwitchMode = KillSwitchMode.Off;
        }

        // Protocol
        if (!SettingsProvider.Instance.IsSettingExists<byte>("Protocol") | isForce)
        {
            // The protocol is sent by message only. The local _selectedProtocol field is not
            // touched here.
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("Protocol", (byte)VpnProtocol.OpenVPN_UDP));
        }

        // Obfuscation
        if (string.IsNullOrWhiteSpace(SettingsProvider.Instance.GetSetting<string>("Obfuscations", string.Empty))
            | isForce)
        {
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("Obfuscations", "chameleon_2|awg2s4"));
        }

        //MaxPadding
        SetMaxPadding(32);

        //Autoconnect
        if (!SettingsProvider.Instance.IsSettingExists<byte>("Autoconnect") | isForce)
        {
            // Routed through the view model so its own state and the setting change together.
            viewModel.UpdateAutoConnect(AutoconnectMode.Off);
        }

        //DnsServer
        if (!SettingsProvider.Instance.IsSettingExists<string>(nameof(DnsServer)) | isForce)
        {
            DnsServer = "1.1.1.1";
        }

        //SystemLaunch
        if (!SettingsProvider.Instance.IsSettingExists<bool>("SystemLaunch") | isForce)
        {
            viewModel.SystemLaunchChecked = false;
        }

        //MinimizeOnConnect
        if (!SettingsProvider.Instance.IsSettingExists<bool>("MinimizeOnConnect") | isForce)
        {
            viewModel.MinimizeOnConnectChecked = false;
        }

        //AutoConnectPriority
        if (string.IsNullOrWhiteSpace(SettingsProvider.Instance.GetSetting<string>("AutoConnectPriority", string.Empty)))
        {
            // The only default here that ignores isForce: a non-blank stored priority is kept even
            // on a forced reset. The JSON string is sent as is, without parsing.
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("AutoConnectPriority",
                "{\"protocol-obfuscation\":[{\"protocol\":\"ovpn_udp\",\"obfuscation\":[\"chameleon-2\"]},{\"protocol\":\"wg\",\"obfuscation\":[\"awg2s4\"]},{\"protocol\":\"xray\",\"obfuscation\":[\"vless\"]},{\"protocol\":\"ovpn_tcp\",\"obfuscation\":[\"pure-ws\"]}],\"updateDate\":\"1767798281362\"}"));
        }
    }

    /// <summary>
    /// A fire-and-forget throttle. The next allowed time is moved forward before the task starts,
    /// so calls within the next three minutes return at once whether or not the load has finished.
    /// Exceptions end up in LoadSettingsAsync's own catch.
    /// </summary>
    public void CheckAndUpdateSettings()
    {
        if (_nextUpdateCheckTime > DateTimeOffset.Now)
            return;

        _nextUpdateCheckTime = DateTimeOffset.Now.AddMinutes(DelayLoadSettings);
        _ = Task.Run(async () => await LoadSettingsAsync());
    }

    #region Firebase

    /// <summary>
    /// The refresh parameter is not read. Any exception from region lookup, fetch or sync is
    /// swallowed by the catch, but the finally block still runs and guarantees an API domain, a
    /// group number and a website domain.
    /// </summary>
    public async Task LoadSettingsAsync(bool refresh = false)
    {
        try
        {
            // An empty region means the region provider could not settle one, so SetRegionAsync
            // probes for it using the fetched config.
            string region = await ProviderLocator.RegionProvider.TrySetRegionWithDefaultDomainAsync();
            var response = await GetRemoteConfigAsync();
            if (string.IsNullOrWhiteSpace(region))
                await SetRegionAsync(response);
            else
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("Region", region));

            // GetRemoteConfigAsync can return null after a deserialization failure, so the cached
            // response is tried before falling back to hard-coded defaults in the sync.
            await SyncDefaultSettingsAsync(response ?? _cachedResponse);
        }
        catch (Exception)
        {
            return;
        }
        finally
        {
            // A developer-mode domain is applied first when developer mode is unlocked. Otherwise
            // ApiDomain stays whatever the settings store holds.
            if (!Properties.Settings.Default.DeveloperModeLock && !string.IsNullOrWhiteSpace(Properties.Settings.Default.DeveloperModeDomain))
                ApiDomain = Properties.Settings.Default.DeveloperModeDomain;

            if (string.IsNullOrEmpty(ApiDomain))
            {
                string domain;
                // Prefers the default domain for the stored region, and uses the "global" entry
                // when the region is missing or has no entry.
                if (SettingsProvider.Instance.TryGetSetting<string>("Region", out string currentRegion) && !string.IsNullOrWhiteSpace(currentRegion) && HardSettings.DefaultDomains.TryGetValue(currentRegion, out string regionDomain))
                {
                    domain = regionDomain;
                }
                else
                {
                    domain = HardSettings.DefaultDomains["global"];
                }

                if (!string.IsNullOrWhiteSpace(domain))
                {
                    // Marks the domain as hard-coded, so the next SyncDefaultSettingsAsync with a
                    // config replaces it with a domain from the remote group list.
                    SettingsProvider.Instance.SetSetting<bool>("HardApiDomainSet", true);
                    ApiDomain = domain;
                    WeakReferenceMessenger.Default.Send(new SettingsChangedMessage(nameof(ApiDomain), domain, false));
                    SettingsProvider.Instance.SetSetting<string>(nameof(ApiDomain), domain);
                }
            }

            var groupNumber = SettingsProvider.Instance.GetSetting<int>("GroupNumber", -1);
            if (groupNumber == -1)
            {
                // The flag makes GetDomain replace this placeholder 25 with
                // GroupIdentifier.GetGroup() on its next run.
                SettingsProvider.Instance.SetSetting<bool>("HardGroupNumberSet", true);
                groupNumber = 25;
                SettingsProvider.Instance.SetSetting<int>("GroupNumber", groupNumber);
            }

            if (string.IsNullOrEmpty(WebsiteDomain))
            {
                WebsiteDomain = "https://website.example";
                SettingsProvider.Instance.SetSetting<string>(nameof(WebsiteDomain), WebsiteDomain);
            }
        }
    }

    /// <summary>
    /// Always consults the "ru" parameters first. With no config it uses the hard-coded "ru"
    /// domain, and with a config it picks a domain from the ru domain list without saving a group
    /// number. The chosen domain's geo endpoint then decides the region.
    /// </summary>
    private async Task SetRegionAsync(RemoteConfigResponse? response)
    {
        var region = "ru";
        var domain = string.Empty;
        if (response == null)
        {
            if (HardSettings.DefaultDomains.TryGetValue(region, out var regionDomain))
                domain = regionDomain;
        }
        else
        {
            var parameters = GetValueParameters(response, region);
            var domainsString = GetValueParameter(region, parameters, region.Equals("ru") ? RemoteConfigWindowsDomRuPattern : RemoteConfigWindowsDomPattern);
            if (!string.IsNullOrWhiteSpace(domainsString))
                domain = GetDomain(domainsString, false);
        }

        if (!string.IsNullOrWhiteSpace(domain))
        {
            region = await ProviderLocator.RegionProvider.GetRegionAsync(domain.TrimEnd('/') + "/" + "/api/geoip.php?out=js".TrimStart('/'), false);
            if (string.IsNullOrEmpty(region))
                region = "global";
        }

        // Any region not in Constants.SupportedRegions is stored as "global". If no domain was
        // found, the initial "ru" is sent unchanged, subject to the same check.
        if (!string.IsNullOrWhiteSpace(region))
            WeakReferenceMessenger.Default.Send(Constants.SupportedRegions.Contains(region) ? new ChangeSettingsMessage("Region", region) : new ChangeSettingsMessage("Region", "global"));
    }

    /// <summary>
    /// Applies one config to local state, but only while holding the static semaphore. Each remote
    /// block is applied only if its timestamp or version is newer than the stored one, so
    /// re-applying the same config is mostly a no-op. Any exception, for example from int.Parse in
    /// CompareVersions, leaves this method after releasing the semaphore.
    /// </summary>
    private async Task SyncDefaultSettingsAsync(RemoteConfigResponse? response)
    {
        var currentRegion = SettingsProvider.Instance.GetSetting<string>("Region", null);

        // Guarantees a region before keys are built. Otherwise string.Format would produce keys
        // like "killswitch_wind_" that match nothing.
        if (string.IsNullOrWhiteSpace(currentRegion))
        {
            currentRegion = "global";
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("Region", "global"));
        }

        // With no config at all, only missing settings get defaults; SetDefaultSettings is called
        // without isForce.
        if (response == null)
        {
            SetDefaultSettings();
            return;
        }

        // A zero timeout means try once without waiting. A sync already running makes this call
        // return immediately, and this config is dropped.
        if (!await LoadingSemaphore.WaitAsync(0)) return;

        try
        {
            var valueParameters = GetValueParameters(response, currentRegion);

            var killSwitch = GetValueParameter(currentRegion, valueParameters, KillSwitchParamsKeyPattern);
            var maxPadding = GetValueParameter(currentRegion, valueParameters, MaxPaddingParamsKeyPattern);
            var vpnParams = GetValueParameter(currentRegion, valueParameters, VpnParamsKeyPattern);
            var updateParams = GetValueParameter(currentRegion, valueParameters, UpdateParamsKeyPattern);
            var addServersByRequest = GetValueParameter(currentRegion, valueParameters, ServersByRequestParamsKeyPattern);
            var autoConnectPriority = GetValueParameter(currentRegion, valueParameters, AutoConnectPriorityKeyPattern);
            var siteUrl = GetValueParameter(currentRegion, valueParameters, RemoteSiteUrlPattern);
            var domainsString = GetValueParameter(currentRegion, valueParameters, currentRegion.Equals("ru") ? RemoteConfigWindowsDomRuPattern : RemoteConfigWindowsDomPattern);
            var autoUpdate = GetValueParameter(currentRegion, valueParameters, AutoUpdateParamsKeyPattern);
            // A blank remote site URL falls back to the region's entry in
            // Constants.DefaultSiteUrls. If that is also missing, WebsiteDomain becomes an empty
            // string.
            if (string.IsNullOrWhiteSpace(siteUrl) && Constants.DefaultSiteUrls.TryGetValue(currentRegion, out string hardSiteUrl) && !string.IsNullOrWhiteSpace(hardSiteUrl))
                WebsiteDomain = hardSiteUrl;
            else
                WebsiteDomain = siteUrl ?? string.Empty;
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(nameof(WebsiteDomain), WebsiteDomain));

            var killSwitchSetting = ProviderLocator.JsonProvider.DeserializeOrDefault<DefaultSettings.KillSwitchSetting>(killSwitch);
            var connectionParamsSetting = ProviderLocator.JsonProvider.DeserializeOrDefault<DefaultSettings.ConnectionParamsSetting>(vpnParams);
            var updateSetting = ProviderLocator.JsonProvider.DeserializeOrDefault<DefaultSettings.UpdateSettingsObj>(updateParams);
            var serverByRequests = ProviderLocator.JsonProvider.DeserializeOrDefault<List<RequestServer>>(addServersByRequest);

            var currentVersion = Constants.AppVersion.ToString();
            // Picks the first entry whose range contains the running version, both ends inclusive.
            // For example, 3.4.0 against start 3.0 and finish 3.4 compares as 0 to each, so it is
            // chosen.
            var update = updateSetting?.Values.FirstOrDefault(s => CompareVersions(currentVersion, s.StartVersion) >= 0 && !(CompareVersions(currentVersion, s.FinishVersion) > 0));
            if (update != null)
            {
                var model = ViewModelLocator.UpdateViewModel;
                // The change logs are cleared and refilled, so languages from an earlier update do
                // not linger.
                model.ChangeLogs.Clear();
                foreach (KeyValuePair<string, string> keyValuePair in update.ChangeLog)
                    model.ChangeLogs[keyValuePair.Key] = keyValuePair.Value;

                // Surrounding double quotes are stripped from the stored language code before it
                // is used as a change-log key.
                var currentLanguage = SettingsProvider.Instance.GetSetting<string>("CurrentLanguage", null).Trim('"');
                if (model.ChangeLogs.TryGetValue(currentLanguage, out string localChangeLog))
                    model.ChangeLog = localChangeLog;

                model.UpdateUrl = updateSetting?.Link ?? string.Empty;
                model.IsUpdateVisible = true;
            }

            // An absent or non-numeric remote value falls back to 32. The developer override in
            // SetMaxPadding still takes precedence.
            SetMaxPadding(short.TryParse(maxPadding, out short padding) ? padding : (short)32);

            // Replaces the domain when none is stored or when the flag says the current one is a
            // hard-coded default. Because the flag defaults to true when unset, a first sync also
            // replaces it.
            if (string.IsNullOrWhiteSpace(ApiDomain) || SettingsProvider.Instance.GetSetting<bool>("HardApiDomainSet", true))
            {
                SettingsProvider.Instance.SetSetting<bool>("HardApiDomainSet", false);

                // Saves the group number, unlike the SetRegionAsync call, because this domain is
                // the one the app will use.
                var domainsFromGroup = GetDomain(domainsString);
                if (!string.IsNullOrWhiteSpace(domainsFromGroup))
                {
                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(nameof(ApiDomain), domainsFromGroup));
                    ApiDomain = domainsFromGroup;
                }
                else
                {
                    string defaultDomain = HardSettings.DefaultDomains["global"];
                    ApiDomain = defaultDomain;
                    SettingsProvider.Instance.SetSetting<string>("ApiDomain", defaultDomain);
                    WeakReferenceMessenger.Default.Send(new SettingsChangedMessage(nameof(ApiDomain), defaultDomain, false));
                }
            }

            var autoUpdateSetting = ProviderLocator.JsonProvider.DeserializeOrDefault<DefaultSettings.AutoUpdateSetting>(autoUpdate);
            // Announces an auto-update only when all of these hold: a newer version, a download
            // URL and an API domain. A malformed version string throws from CompareVersions and
            // aborts the rest of the sync.
            if (autoUpdateSetting != null && !string.IsNullOrWhiteSpace(autoUpdateSetting.NewVersion) && CompareVersions(currentVersion, autoUpdateSetting.NewVersion) < 0
                && !string.IsNullOrWhiteSpace(autoUpdateSetting.Url) && !string.IsNullOrWhiteSpace(ApiDomain))
            {
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("NewVersionVisible", true));
                var cachedVersion = SettingsProvider.Instance.GetSetting<string>("NewAvailableVersion", string.Empty) ?? string.Empty;
                if (SettingsProvider.Instance.GetSetting<bool>("AutoUpdate", false))
                {
                    // Asks for the update dialog only when auto-update is on and this version is
                    // newer than the one last recorded. The same version is therefore not prompted
                    // twice.
                    if (string.IsNullOrWhiteSpace(cachedVersion) || ServiceLocator.TextService.CompareVersions(cachedVersion, autoUpdateSetting.NewVersion) < 0)
                        SettingsProvider.Instance.SetSetting<bool>("NeedDisplayUpdateDialog", true);
                }

                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("UpdateEndpoint", autoUpdateSetting.Url));
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("NewAvailableVersion", autoUpdateSetting.NewVersion));
            }


            // Applied only when the remote timestamp is newer than the stored one and the value
            // parses as a KillSwitchMode name or number. It is written straight to
            // Properties.Settings, without the KillSwitchMode setter or message.
            if (killSwitchSetting?.UnixSeconds > (long)Properties.Settings.Default.KillSwitchTime &&
                Enum.TryParse<KillSwitchMode>(killSwitchSetting.Value, out var killSwitchMode))
            {
                Properties.Settings.Default.KillSwitch = (byte)killSwitchMode;
                Properties.Settings.Default.KillSwitchTime = (ulong)killSwitchSetting.UnixSeconds!;
            }

            if (connectionParamsSetting?.UnixSeconds > (long)Properties.Settings.Default.VpnSettingsTime)
            {
                // Takes the first entry that passes IsValid. If none does, nothing is changed and
                // the stored timestamp stays old, so a later config is still considered.
                var protocolObfuscationSetting = connectionParamsSetting.Values.FirstOrDefault(v => v.IsValid());
                if (protocolObfuscationSetting != null)
                {
                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("Protocol", (byte)protocolObfuscationSetting.ParsedProtocol));
                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(nameof(Properties.Settings.Default.VpnSettingsTime), (ulong)connectionParamsSetting.UnixSeconds!));
                    _selectedProtocol = protocolObfuscationSetting.ParsedProtocol;

                    var obfuscationProvider = ProviderLocator.ObfuscationProvider;
                    if (protocolObfuscationSetting.ParsedObfuscations.Any())
                        obfuscationProvider.SaveObfuscations(protocolObfuscationSetting.ParsedObfuscations);
                    else
                    {
                        obfuscationProvider.Obfuscations.Add("chameleon_1");
                        obfuscationProvider.Obfuscations.Add("chameleon_2");
                        obfuscationProvider.Obfuscations.Add("awg2s4");
                        obfuscationProvider.Obfuscations.Add("Vless");
                    }

                    WeakReferenceMessenger.Default.Send(new LoadedDefaultProtocolFromFbMessage(protocolObfuscationSetting.ParsedProtocol));
                }
            }

            // Country codes can repeat in the remote list. Grouping keeps one entry per code, with
            // names from its first item and the icon looked up by code in the application
            // resources. A null code looks up the empty key.
            var serversByRequest = serverByRequests?
                .GroupBy(s => s.Code)
                .Select(g =>
                {
                    var sample = g.First();
                    return new ServerByRequest
                    {
                        CountryCode = g.Key,
                        CountryNameEn = sample.NameEn,
                        CountryNameRu = sample.NameRu,
                        IconPath = Application.Current.Resources[g.Key ?? ""] as DrawingImage
                    };
                });

            // Null means the remote value was missing or not valid JSON. The existing list is then
            // kept rather than cleared.
            if (serversByRequest != null)
            {
                ServersByRequest.Clear();
                ServersByRequest.AddRange(serversByRequest);
                WeakReferenceMessenger.Default.Send(new SettingsChangedMessage(nameof(ServersByRequest), ServersByRequest, false));
            }

            var autoConnectSetting = ProviderLocator.JsonProvider.DeserializeOrDefault<DefaultSettings.ConnectionParamsSetting>(autoConnectPriority);
            ServiceLocator.Logger.LogInformation($"AutoConnect count: {autoConnectSetting?.Values.Count ?? -1}");
            // Applied only when the list is non-empty and its timestamp is newer than the stored
            // one (0 when none is stored). The raw JSON string is stored as is.
            if (autoConnectSetting?.Values is { Count: > 0 })
            {
                var oldTime = SettingsProvider.Instance.GetSetting<long>("AutoConnectPriorityTime", 0);
                if (autoConnectSetting.UnixSeconds > oldTime)
                {
                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("AutoConnectPriority", autoConnectPriority ?? string.Empty));
                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("AutoConnectPriorityTime", autoConnectSetting.UnixSeconds.GetValueOrDefault()));
                }
            }

            // Reached only when every step above succeeded, so the memory and disk caches hold a
            // config that was fully applied.
            _cachedResponse = response;

            // Save to disk for persistence (offline fallback)
            JsonFileHelper.WriteJson(response, Constants.AppDataVersionFolder, "remote_config");
        }
        finally
        {
            LoadingSemaphore.Release();
        }
    }

    /// <summary>
    /// Parses a JSON object of group keys to domains and returns the entry named for the group
    /// number. For example, group 25 reads key "group25". A missing key gives an empty string, and
    /// invalid JSON throws from the deserializer.
    /// </summary>
    private string GetDomain(string domainsString, bool needToSaveGroupNumber = true)
    {
        if (string.IsNullOrWhiteSpace(domainsString)) return string.Empty;

        Dictionary<string, string>? domains = JsonSerializer.Deserialize<Dictionary<string, string>>(domainsString);
        int groupNumberFromSetting = SettingsProvider.Instance.GetSetting<int>("GroupNumber", -1);
        // A missing group number or the placeholder flag means a real group must be picked now.
        // The flag is cleared first, so later calls keep the stored number.
        if (groupNumberFromSetting == -1 || SettingsProvider.Instance.GetSetting<bool>("HardGroupNumberSet", false))
        {
            SettingsProvider.Instance.SetSetting<bool>("HardGroupNumberSet", false);
            groupNumberFromSetting = GroupIdentifier.GetGroup();
            if (needToSaveGroupNumber)
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("GroupNumber", groupNumberFromSetting));
        }

        var domain = domains?.Where(kv => kv.Key == $"group{groupNumberFromSetting}").Select(kv => kv.Value).FirstOrDefault();

        return domain ?? string.Empty;
    }

    /// <summary>
    /// Builds the key from the pattern and region, then follows Value.DefaultValue.Value. Any
    /// missing link, including an absent key, yields null.
    /// </summary>
    private static string? GetValueParameter(string region, Dictionary<string, BaseParameter>? valueParameters, string pattern)
    {
        var param = string.Format(pattern, region);
        return valueParameters?.FirstOrDefault(p => p.Key.Equals(param)).Value?.DefaultValue?.Value;
    }

    private static Dictionary<string, BaseParameter>? GetValueParameters(RemoteConfigResponse response, string region)
    {
        // A flat Entries map takes priority and is wrapped into the same BaseParameter shape, so
        // region plays no part in that path. Otherwise only the region's parameter group,
        // "settings_windows_{region}", is used.
        if (response.Entries != null)
            return response.Entries.ToDictionary(e => e.Key, e => new BaseParameter
            {
                DefaultValue = new BaseParameter.DefaultValueBase
                {
                    Value = e.Value
                }
            });

        var groupName = string.Format(GroupNamePattern, region);
        return response.ParameterGroups?.FirstOrDefault(pg => pg.Key.Equals(groupName)).Value?.Parameters;
    }

    /// <summary>
    /// Returns the stored id unless a new one is demanded or none is stored. New ids are GUIDs in
    /// "N" format, 32 hex digits without hyphens, and are sent to be stored.
    /// </summary>
    private static string? GetOrCreateAppInstanceId(bool needCreate = false)
    {
        string? appInstanceId;
        if (!needCreate)
        {
            appInstanceId = SettingsProvider.Instance.GetSetting<string>("FirebaseAppInstanceId", null);
            if (!string.IsNullOrWhiteSpace(appInstanceId))
                return appInstanceId;
        }

        appInstanceId = Guid.NewGuid().ToString("N");
        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("FirebaseAppInstanceId", appInstanceId));
        return appInstanceId;
    }

    /// <summary>
    /// Raw HTTP fetch from Firebase.
    /// On rate limit or failure, falls back to the cached config.
    /// </summary>
    private async Task<RemoteConfigResponse?> GetRemoteConfigAsync()
    {
        // The stored IsFirstRun flag is read inverted: false means this is the first run, after
        // which it is set to true and saved immediately.
        bool isFirstRun = !Properties.Settings.Default.IsFirstRun;
        bool isFirstFetchInSession = isFirstRun && _isFirstFetchInSession;
        // Only the first fetch of a first run retries, up to four attempts with waits of 3, 5 and
        // 10 seconds between them. Every other fetch gets a single attempt.
        int maxAttempts = isFirstFetchInSession ? 4 : 1;
        int[] delays = [3000, 5000, 10000];

        if (isFirstRun)
        {
            Properties.Settings.Default.IsFirstRun = true;
            Properties.Settings.Default.Save();
        }

        _isFirstFetchInSession = false;

        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            _logger.LogInformation($"Get remote config. Attempt: {attempt}");
            try
            {
                // A fresh instance id is requested while the group number is unset or the API
                // domain is still the hard-coded default.
                var content = new StringContent(
                    JsonSerializer.Serialize(new
                    {
                        app_instance_id = GetOrCreateAppInstanceId(
                            SettingsProvider.Instance.GetSetting<int>("GroupNumber", -1) == -1
                            || SettingsProvider.Instance.GetSetting<bool>("HardApiDomainSet", false)),
                        app_id = "FIREBASE_APP_ID"
                    }),
                    Encoding.UTF8,
                    "application/json");

                var response = await _httpClient.PostAsync("https://firebaseremoteconfig.googleapis.com/v1/projects/FIREBASE_PROJECT_NUMBER/namespaces/firebase:fetch?key=FIREBASE_API_KEY", content);
                var jsonString = await response.Content.ReadAsStringAsync();

                // Rate limiting is detected from either the status code or known phrases in the
                // body, since the response may report it in either form.
                if (jsonString.Contains("RATE_LIMIT_EXCEEDED") || jsonString.Contains("rateLimitExceeded") || jsonString.Contains("Quota exceeded") || response.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    if (attempt < maxAttempts)
                    {
                        // Attempt 1 waits 3000 ms, attempt 2 waits 5000 ms, attempt 3 waits 10000
                        // ms. The 10000 fallback covers any index beyond the array.
                        var delay = attempt <= delays.Length ? delays[attempt - 1] : 10000;
                        _logger.LogInformation($"Rate limit hit. Retrying {attempt}/{maxAttempts - 1} in {delay}ms...");
                        await Task.Delay(delay);
                        continue;
                    }

                    // Exhausted retries -> start cooldown window and return cached/offline data.
                    _consecutiveRateLimitErrors++;
                    // With n = 1 this gives 120 seconds and n = 3 gives 480. The exponent is
                    // capped at 4, so the cooldown never exceeds 1920 seconds.
                    var backoffSeconds = RateLimitBackoffSeconds * Math.Pow(2, Math.Min(_consecutiveRateLimitErrors - 1, 4));
                    _rateLimitBackoffUntil = DateTimeOffset.Now.AddSeconds(backoffSeconds);
                    _logger.LogInformation($"Rate limit exceeded (attempt {_consecutiveRateLimitErrors}). Backing off for {backoffSeconds:F0} seconds.");

                    var rateLimitFallback = _cachedResponse ?? LoadCachedConfigFromFile();
                    if (rateLimitFallback == null)
                        _logger.LogInformation("No cached config available after rate limit. Will use hard-coded defaults.");
                    return rateLimitFallback;
                }

                // Reached for any response that is not a rate limit, including error bodies, so
                // the rate-limit counter resets even if the JSON that follows cannot be parsed.
                _lastSuccessfulFetch = DateTimeOffset.Now;
                _consecutiveRateLimitErrors = 0;
                _rateLimitBackoffUntil = DateTimeOffset.MinValue;

                RemoteConfigResponse? config = null;
                try
                {
                    // A parse failure is only logged and leaves config null, which is returned as
                    // null without consulting the cache; LoadSettingsAsync applies that fallback
                    // itself.
                    config = ResponseParser.Deserialize<RemoteConfigResponse>(jsonString, true);
                }
                catch (Exception ex)
                {
                    ServiceLocator.Logger.LogError($"Failed to deserialize Remote Config. " + ex.Message);
                }
                // NO_CHANGE carries no parameters, so the last known config is returned instead of
                // the empty response.
                if (config?.State == "NO_CHANGE")
                {
                    _logger.LogInformation("Remote config unchanged. Using cached config.");
                    return _cachedResponse ?? LoadCachedConfigFromFile();
                }

                if (config != null)
                {
                    _logger.LogInformation("Successfully received remote config from Firebase.");
                    // Only a parsed config replaces the memory cache and the disk copy. The disk
                    // copy is the same file LoadCachedConfigFromFile reads.
                    _cachedResponse = config;
                    JsonFileHelper.WriteJson(config, Constants.AppDataVersionFolder, "remote_config");
                }

                return config;
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to read remote config (Attempt {attempt}): {ex.Message}");

                if (attempt < maxAttempts)
                {
                    await Task.Delay(attempt <= delays.Length ? delays[attempt - 1] : 10000);
                }
                else
                {
                    // These substring checks are case-sensitive. Exceptions whose messages mention
                    // none of them return the fallback without starting a cooldown.
                    if (ex.Message.Contains("429") || ex.Message.Contains("rate") || ex.Message.Contains("quota"))
                    {
                        _consecutiveRateLimitErrors++;
                        var backoffSeconds = RateLimitBackoffSeconds * Math.Pow(2, Math.Min(_consecutiveRateLimitErrors - 1, 4));
                        _rateLimitBackoffUntil = DateTimeOffset.Now.AddSeconds(backoffSeconds);
                        _logger.LogInformation($"Rate limit error detected in exception. Backing off for {backoffSeconds:F0} seconds.");
                    }

                    var fallback = _cachedResponse ?? LoadCachedConfigFromFile();
                    if (fallback == null)
                        _logger.LogInformation("No cached config available after exception. Will use hard-coded defaults.");
                    return fallback;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Loads the last-known-good config from disk.
    /// Used when Firebase is unreachable or rate-limited.
    /// </summary>
    private RemoteConfigResponse? LoadCachedConfigFromFile()
    {
        // Reads the file SyncDefaultSettingsAsync and GetRemoteConfigAsync write. Both a missing
        // file and any read or parse exception give null, so callers move on to hard-coded
        // defaults.
        try
        {
            var configPath = Path.Combine(Constants.AppDataVersionFolder, "remote_config");
            if (File.Exists(configPath))
            {
                var json = File.ReadAllText(configPath);
                _logger.LogInformation("Loaded remote config from cached file.");
                return ResponseParser.Deserialize<RemoteConfigResponse>(json, false);
            }
            _logger.LogInformation("Cached config file does not exist. Returning null.");
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError($"Failed to load cached config from file: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// An unlocked developer mode with a padding other than −1 overrides the requested value. For
    /// example, a developer value of 64 beats the remote 32.
    /// </summary>
    private void SetMaxPadding(short value)
    {
        MaxPadding = !Properties.Settings.Default.DeveloperModeLock && Properties.Settings.Default.DeveloperModeMaxPadding != -1 ? Properties.Settings.Default.DeveloperModeMaxPadding : value;
    }

    #endregion

    private void OnDeveloperModeSettingsChanged(object recipient, DeveloperModeSettingsChangedMessage message)
    {
        // While developer mode is locked, these messages change nothing, matching the lock checks
        // in SetMaxPadding and LoadSettingsAsync.
        if (Properties.Settings.Default.DeveloperModeLock) return;
        
        if (message.MaxPadding != -1)
            MaxPadding = message.MaxPadding;
        if (!string.IsNullOrWhiteSpace(message.Domain))
            ApiDomain = message.Domain;
    }

    /// <summary>
    /// Compares dot-separated numeric parts from left to right, treating missing parts as 0: "3.4"
    /// equals "3.4.0", and "3.10" is greater than "3.9". A non-numeric part makes int.Parse throw.
    /// </summary>
    private int CompareVersions(string version1, string version2)
    {
        var parts1 = version1.Split('.').Select(int.Parse).ToArray();
        var parts2 = version2.Split('.').Select(int.Parse).ToArray();

        for (int i = 0; i < Math.Max(parts1.Length, parts2.Length); i++)
        {
            int part1 = i < parts1.Length ? parts1[i] : 0;
            int part2 = i < parts2.Length ? parts2[i] : 0;
                
            int comparisonResult = part1.CompareTo(part2);
            if (comparisonResult != 0)
            {
                return comparisonResult;
            }
        }
        return 0;
    }

    private void OnRequestToResetSettings(object recipient, RequestToResetSettingsMessage message)
    {
        // A reset request fills in only missing settings, because isForce is left false.
        SetDefaultSettings();
    }
}
