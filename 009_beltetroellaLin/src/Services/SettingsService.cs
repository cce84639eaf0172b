/*
 * Fetches the application's remote configuration from the Firebase Remote Config fetch endpoint,
 * keeps the last good copy in memory and in a "remote_config" file, and turns its region-keyed
 * parameters into local settings. Most settings are not written directly; they are broadcast as
 * ChangeSettingsMessage or SettingsChangedMessage through WeakReferenceMessenger.
 * LoadSettingsAsync is the main path: it resolves the region, gets a fresh or cached config from
 * GetRemoteConfigAsync, moves the fetch TTL forward only for fresh replies, and hands the config
 * to SyncDefaultSettingsAsync. Fetch throttling state is shared between calls: a persisted
 * next-allowed timestamp, in-memory rate-limit counters and a static first-fetch flag. A static
 * semaphore lets one sync apply at a time, and overlapping syncs are skipped rather than queued.
 * SetDefaultSettings supplies local defaults when nothing is stored, when no config is available,
 * or when a reset message arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Infrastructure.Helpers;
using beltetro.ellaLin.Infrastructure.Models;
using beltetro.ellaLin.Infrastructure.Models.RemoteConfig;
using beltetro.ellaLin.Infrastructure.Models.RemoteConfig.DefaultSettings;
using beltetro.ellaLin.Infrastructure.Utils;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Properties;
using beltetro.ellaLin.Settings;
using beltetro.ellaLin.ViewModels;
using beltetro.ellaLin.ViewModels.SettingsPage.VpnProxySettings;
using ServiceLocator = beltetro.ellaLin.Core.Services.ServiceLocator;
using Constants = beltetro.ellaLin.Models.Constants.Constants;

namespace beltetro.ellaLin.Services;

using Settings = beltetro.ellaLin.Properties.Settings;

/// <summary>
/// Acts both as an observable view model, through OnPropertyChanged, and as the ISettingsService
/// implementation. The constructor registers it for developer-mode and reset messages.
/// </summary>
public class SettingsService : ViewModelBase, ISettingsService
{
    #region Private fields

    /// <summary>
    /// A single static client with a 10-second timeout carries every remote config POST and is
    /// shared by all instances.
    /// </summary>
    private static readonly HttpClient _httpClient = AppHttpClientFactory.CreateClient(TimeSpan.FromSeconds(10));
    private readonly ILogger _logger;
    /// <summary>
    /// Gate for CheckAndUpdateSettings. Calls made before this time return without loading
    /// anything.
    /// </summary>
    private DateTimeOffset _nextUpdateCheckTime;
    private DateTimeOffset _lastSuccessfulFetch;
    /// <summary>
    /// Counts rate-limited fetches that exhausted their attempts. It is reset to 0 by any reply
    /// that is not rate-limited, and it sets the exponent of the backoff computed below.
    /// </summary>
    private int _consecutiveRateLimitErrors;
    private DateTimeOffset _rateLimitBackoffUntil;
    /// <summary>
    /// Written only by the ApiDomain setter, which ignores blank values and values equal to the
    /// current one.
    /// </summary>
    private string _apiDomain;
    /// <summary>
    /// Each pattern's {0} is replaced with the region by string.Format in GetValueParameter. For
    /// example, region "ru" with the kill switch pattern gives the key "killswitch_wind_ru".
    /// </summary>
    private const string GroupNamePattern = "settings_windows_{0}";
    private const string KillSwitchParamsKeyPattern = "killswitch_wind_{0}";
    private const string MaxPaddingParamsKeyPattern = "max_padding_wind_{0}";
    private const string VpnParamsKeyPattern = "default_params_windows_checkbox_{0}";
    private const string UpdateParamsKeyPattern = "remote_update_windows_{0}";
    private const string ServersByRequestParamsKeyPattern = "servers_by_request_windows_{0}";
    private const string RemoteConfigWindowsDomPattern = "remote_config_windows_dom_{0}";
    /// <summary>
    /// For region "ru", both SyncDefaultSettingsAsync and SetRegionAsync read the API domain list
    /// from this key instead of the general domain pattern.
    /// </summary>
    private const string RemoteConfigWindowsDomRuPattern = "remote_config_windows_dom_3_3_214_{0}";
    private const string RemoteSiteUrlPattern = "remote_siteURL_windows_{0}";
    private const string AutoConnectPriorityKeyPattern = "autoconnect_priority_windows_{0}";
    private const string AutoUpdateParamsKeyPattern = "autoupdate_windows_{0}";
    private const string OneBuildParamsKeyPattern = "params_windows_checkbox_one_build_{0}";
    /// <summary>
    /// Passed to AddMinutes, so it spaces CheckAndUpdateSettings loads 3 minutes apart.
    /// </summary>
    private const int DelayLoadSettings = 3; // SECONDS
    /// <summary>
    /// Base of the exponential rate-limit backoff, which doubles on each consecutive failure.
    /// </summary>
    private const int RateLimitBackoffSeconds = 120;
    /// <summary>
    /// A count of 1 with WaitAsync(0) means a second concurrent sync returns at once instead of
    /// waiting. Because the semaphore is static, this holds across instances.
    /// </summary>
    private static readonly SemaphoreSlim LoadingSemaphore = new(1, 1);
    private readonly System.Timers.Timer _debounceTimer;
    /// <summary>
    /// Static, so only the first fetch in the process can get the extended multi-attempt retry.
    /// GetRemoteConfigAsync clears it on its first real fetch.
    /// </summary>
    private static bool _isFirstFetchInSession = true;
    /// <summary>
    /// Used as a 0/1 flag through Interlocked.Exchange, so at most one one-build attempt starts per
    /// instance.
    /// </summary>
    private int _oneBuildAttemptStarted;
    /// <summary>
    /// Outcome codes of the one-build check. They are logged as "RC1B-{n}" using default enum
    /// values: Found is 0 and ApplyFailed is 5.
    /// </summary>
    internal enum OneBuildParamsResult
    {
        Found,
        NoFreshConfig,
        InvalidJson,
        InvalidEntry,
        NoEntry,
        ApplyFailed
    }
    /// <summary>
    /// Backing fields are seeded from persisted Settings.Default in the constructor. Setting them
    /// directly, as the constructor does, sends no messages.
    /// </summary>
    private VpnProtocol _selectedProtocol;
    private Encryption _selectedEncryption;
    private KillSwitchMode _killSwitchMode;
    private AutoconnectMode _autoconnectMode;
    private short _maxPadding;
    private string _dnsServer;
    private bool _systemLaunch;
    private bool _minimizeOnConnect;
    /// <summary>
    /// Last known config. It is loaded lazily from the "remote_config" file, replaced by each
    /// successfully parsed fetch, and reused when a fetch is skipped or fails.
    /// </summary>
    private RemoteConfigResponse? _cachedResponse;
    
    #endregion

    #region Public properties

    /// <summary>
    /// Created once in the constructor and refilled in place by the sync, so code holding this
    /// reference sees the new entries.
    /// </summary>
    public List<ServerByRequest> ServersByRequest { get; }

    public Encryption SelectedEncryption
    {
        get => _selectedEncryption;
        // Returns early on an equal value, so no PropertyChanged event and no message is sent.
        // Otherwise it notifies bindings and broadcasts the byte value under the key "Encryption"
        // to whatever handles ChangeSettingsMessage.
        set
        {
            if (_selectedEncryption == value)
                return;

            _selectedEncryption = value;
            OnPropertyChanged();
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("Encryption", (byte)value));
        }
    }

    public KillSwitchMode KillSwitchMode
    {
        get => _killSwitchMode;
        set
        {
            if (_killSwitchMode == value)
                return;

            // Every effective kill switch change is logged before it is applied and broadcast.
            ServiceLocator.Logger.LogInformation($"Set new KillSwitch Mode: {value}");
            _killSwitchMode = value;
            OnPropertyChanged();
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("KillSwitch", (byte)_killSwitchMode));
        }
    }

    public AutoconnectMode AutoconnectMode
    {
        get => _autoconnectMode;
        set
        {
            if (_autoconnectMode == value)
                return;

            _autoconnectMode = value;
            OnPropertyChanged();
            // Broadcast as a byte, like the other enum-valued settings.
            var autoConnectValue = (byte)_autoconnectMode;
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("Autoconnect", autoConnectValue));
        }
    }

    /// <summary>
    /// The getter reads the stored "ApiDomain" setting on every call and defaults to empty. The
    /// setter only updates _apiDomain, so callers persist or broadcast the value separately.
    /// </summary>
    public string ApiDomain
    {
        get => SettingsProvider.Instance.GetSetting<string>(nameof(ApiDomain), string.Empty);
        set
        {
            if (string.IsNullOrWhiteSpace(value) || _apiDomain.Equals(value, StringComparison.Ordinal))
                return;
            
            _apiDomain = value;
        }
    }

    /// <summary>
    /// Filled by SyncDefaultSettingsAsync. If it is still empty after a load, the finally block of
    /// LoadSettingsAsync gives it a fixed fallback address.
    /// </summary>
    public string WebsiteDomain { get; set; }

    public string DnsServer
    {
        get => _dnsServer;
        // Unlike the enum properties, it raises no PropertyChanged event. The change is only
        // broadcast under the key "DnsServer".
        set
        {
            if (_dnsServer == value) return;
            _dnsServer = value;
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(nameof(DnsServer), value));
        }
    }

    public short MaxPadding
    {
        get => _maxPadding;
        // Private, so only SetMaxPadding and the developer-mode handler can change the padding.
        private set
        {
            if (_maxPadding != value)
            {
                _maxPadding = value;
                OnPropertyChanged();
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(nameof(MaxPadding), _maxPadding));
            }
        }
    }

    /// <summary>
    /// Reads current values from persisted settings and subscribes to messages. It performs no
    /// network work.
    /// </summary>
    public SettingsService()
    {
        _logger = ServiceLocator.Logger;
        _nextUpdateCheckTime = DateTimeOffset.MinValue;
        _lastSuccessfulFetch = DateTimeOffset.MinValue;
        _rateLimitBackoffUntil = DateTimeOffset.MinValue;
        _apiDomain = string.Empty;

        ServersByRequest = [];
        // Replaces the MinValue set just above, so the first CheckAndUpdateSettings call only
        // loads once 3 minutes have passed since construction.
        _nextUpdateCheckTime = DateTimeOffset.Now.AddMinutes(DelayLoadSettings);

        _selectedProtocol = (VpnProtocol)Settings.Default.Protocol;
        _selectedEncryption = (Encryption)Settings.Default.Encryption;
        _killSwitchMode = (KillSwitchMode)Settings.Default.KillSwitch;
        _autoconnectMode = (AutoconnectMode)Settings.Default.Autoconnect;
        _dnsServer = Settings.Default.DnsServer;
        _maxPadding = Settings.Default.MaxPadding;
        _systemLaunch = Settings.Default.SystemLaunch;
        _minimizeOnConnect = Settings.Default.MinimizeOnConnect;

        // WeakReferenceMessenger keeps recipients weakly, so these registrations alone do not keep
        // the service alive.
        WeakReferenceMessenger.Default.Register<DeveloperModeSettingsChangedMessage>(this, OnDeveloperModeSettingsChanged);
        WeakReferenceMessenger.Default.Register<RequestToResetSettingsMessage>(this, OnRequestToResetSettings);
    }

    #endregion

    #region Public methods

    public void SetDefaultSettings(bool isForce = false)
    {
        var automationVM = ViewModelLocator.AutomationViewModel;
        _logger.LogInformation("Applying default settings.");

        // The setter skips equal values, so if the field already holds Encryption.None, no message
        // goes out even when forced.
        if (!SettingsProvider.Instance.SettingExists<byte>("Encryption") || isForce)
            SelectedEncryption = Encryption.None;

        if (!SettingsProvider.Instance.SettingExists<byte>("KillSwitch") || isForce)
            KillSwitchMode = KillSwitchMode.Off;

        // Only a message is sent here. _selectedProtocol is not changed by the default.
        if (!SettingsProvider.Instance.SettingExists<byte>("Protocol") || isForce)
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("Protocol", (byte)VpnProtocol.Amnezia));

        if (string.IsNullOrWhiteSpace(SettingsProvider.Instance.GetSetting<string>("Obfuscations", string.Empty)) || isForce)
        {
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(key: "Obfuscations", value: "chameleon_2|awg2s4"));
        }

        // Unconditional, unlike the other defaults. Every call sets the hard-coded padding unless
        // developer mode overrides it.
        SetMaxPadding(HardSettings.DefaultMaxPadding);

        if (!SettingsProvider.Instance.SettingExists<byte>("Autoconnect") || isForce)
            automationVM.UpdateAutoConnect(AutoconnectMode.Off);

        if (!SettingsProvider.Instance.SettingExists<string>(nameof(DnsServer)) || isForce)
            DnsServer = "1.1.1.1";

        if (!SettingsProvider.Instance.SettingExists<bool>(nameof(Settings.Default.SystemLaunch)) || isForce)
            automationVM.SystemLaunchChecked = false;

        if (!SettingsProvider.Instance.SettingExists<bool>(nameof(Settings.Default.MinimizeOnConnect)) || isForce)
            automationVM.MinimizeOnConnectChecked = false;

        // Not gated by isForce, so a forced reset keeps an existing auto-connect priority list.
        if (string.IsNullOrWhiteSpace(SettingsProvider.Instance.GetSetting<string>("AutoConnectPriority", string.Empty)))
        {
            // The priority payload is stored verbatim as a JSON string.
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("AutoConnectPriority", "{\"protocol-obfuscation\":[{\"protocol\":\"ovpn_udp\",\"obfuscation\":[\"chameleon-2\"]},{\"protocol\":\"wg\",\"obfuscation\":[\"awg2s4\"]},{\"protocol\":\"xray\",\"obfuscation\":[\"vless\"]},{\"protocol\":\"ovpn_tcp\",\"obfuscation\":[\"pure-ws\"]}],\"updateDate\":\"1767798281362\"}"));
        }
    }

    /// <summary>
    /// Fire-and-forget: the next check time is moved forward before the load starts. A second call
    /// within 3 minutes does nothing, even if the first load is still running.
    /// </summary>
    public void CheckAndUpdateSettings()
    {
        if (_nextUpdateCheckTime > DateTimeOffset.Now)
            return;

        _nextUpdateCheckTime = DateTimeOffset.Now.AddMinutes(DelayLoadSettings);

        Task.Run(async () => await LoadSettingsAsync());
    }

    /// <summary>
    /// The order matters. The region is resolved first, and the one-build attempt is decided before
    /// the fetch so it can force a fetch past the TTL. Region detection from config domains only
    /// runs when no region came back. Sync runs last, with whatever config is available.
    /// </summary>
    public async Task LoadSettingsAsync(bool refresh = false)
    {
        try
        {
            var region = await ProviderLocator.RegionProvider.TrySetRegionWithDefaultDomainAsync();

            // A pending one-build check forces a network fetch so it is judged against fresh data
            // rather than the cache.
            var isOneBuildAttempt = TryStartOneBuildAttempt();

            var (response, isFreshResponse) = await GetRemoteConfigAsync(forceFetch: isOneBuildAttempt);

            // With no region known, SetRegionAsync probes geoip endpoints, some of them taken from
            // the fetched config.
            if (string.IsNullOrWhiteSpace(region))
                await SetRegionAsync(response);
            else
            {
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(key: "Region", value: region));
            }

            // Only fresh replies, including NO_CHANGE, reset the TTL. The failure paths in
            // GetRemoteConfigAsync schedule their own one-hour retry.
            if (isFreshResponse)
                ScheduleNextFetch(response);

            // If the fetch returned null, _cachedResponse may still hold a config loaded earlier
            // from the file.
            await SyncDefaultSettingsAsync(response ?? _cachedResponse, isOneBuildAttempt, isFreshResponse);
        }
        catch (Exception ex)
        {
            /* suppress */
        }
        finally
        {
            // The finally block runs even when the load threw. After any load, the API domain,
            // group number and website domain are set, as long as the hard-coded defaults are
            // non-empty.
            EnsureApiDomain();

            var groupNumber = SettingsProvider.Instance.GetSetting<int>("GroupNumber", defaultValue: -1);

            // -1 is the "never stored" sentinel. HardGroupNumberSet marks the value as a
            // hard-coded default, which makes GetDomain recompute the group on a later sync.
            if (groupNumber == -1)
            {
                SettingsProvider.Instance.SetSetting("HardGroupNumberSet", true);
                groupNumber = HardSettings.DefaultGroupNumber;
                SettingsProvider.Instance.SetSetting("GroupNumber", groupNumber);
            }

            // Catches both a sync that never ran and one that assigned an empty remote value. The
            // fallback is persisted at once.
            if (string.IsNullOrEmpty(WebsiteDomain))
            {
                WebsiteDomain = "https://app-site.example";
                SettingsProvider.Instance.SetSetting(nameof(WebsiteDomain), WebsiteDomain);
            }
        }
    }

    /// <summary>
    /// A developer-mode domain wins when the lock is off. Otherwise an existing stored domain is
    /// kept. Failing that, the region's hard-coded domain or the global one is used and flagged as
    /// hard-set, so the next sync replaces it with a domain from the config.
    /// </summary>
    public void EnsureApiDomain()
    {
        if (!Settings.Default.DeveloperModeLock && !string.IsNullOrWhiteSpace(Settings.Default.DeveloperModeDomain))
        {
            ApiDomain = Settings.Default.DeveloperModeDomain;
            SettingsProvider.Instance.SetSetting(nameof(ApiDomain), _apiDomain);
        }
        
        // ApiDomain reads the stored setting, so the developer domain saved just above also ends
        // the method here.
        if (!string.IsNullOrEmpty(ApiDomain))
            return;

        string apiDomain;

        // For example, a stored region with an entry in DefaultDomains uses that entry. An empty
        // region, or one without an entry, falls through to the "global" domain.
        if (SettingsProvider.Instance.TryGetSetting<string>("Region", out var region) && !string.IsNullOrWhiteSpace(region) && HardSettings.DefaultDomains.TryGetValue(region, out var defaultDomain))
        {
            apiDomain = defaultDomain;
        }
        else
        {
            // The dictionary indexer throws KeyNotFoundException if "global" is absent.
            // LoadSettingsAsync does not catch exceptions from its finally block.
            apiDomain = HardSettings.DefaultDomains["global"];
        }
        
        if (!string.IsNullOrWhiteSpace(apiDomain))
        {
            // Flagging the domain as hard-set makes the next SyncDefaultSettingsAsync replace it
            // with the group-specific domain from the config.
            SettingsProvider.Instance.SetSetting("HardApiDomainSet", true);
            ApiDomain = apiDomain;
            WeakReferenceMessenger.Default.Send(new SettingsChangedMessage(nameof(ApiDomain), apiDomain, false));
            SettingsProvider.Instance.SetSetting(nameof(ApiDomain), apiDomain);
        }
    }

    /// <summary>
    /// Builds geoip check URLs from two sources, in order: the ru domain list in the config,
    /// resolved for this install's group, and the hard-coded ru domain. The first URL that returns
    /// a region decides it.
    /// </summary>
    private async Task SetRegionAsync(RemoteConfigResponse response)
    {
        string ruDefaultDomain = string.Empty;

        if (response is not null)
        {
            var valueParameters = GetValueParameters(response, "ru");

            var hntRuDefaultDomainString = GetValueParameter("ru", valueParameters, RemoteConfigWindowsDomRuPattern);

            if (!string.IsNullOrWhiteSpace(hntRuDefaultDomainString))
                ruDefaultDomain = GetDomain(hntRuDefaultDomainString, needToSaveGroupNumber: false);
        }

        HardSettings.DefaultDomains.TryGetValue("ru", out var defaultRuDomain);

        var (region, isFallback) = await DetectRegionAsync(
            GetRegionCheckUrls(ruDefaultDomain, defaultRuDomain),
            url => ProviderLocator.RegionProvider.GetRegionAsync(url, false));

        SaveRegion(region, isFallback);
    }

    /// <summary>
    /// Normalizes each domain, drops empty results, removes case-insensitive duplicates and appends
    /// the geoip path. For example, two domains that differ only in letter case produce one URL,
    /// and two empty inputs produce an empty list.
    /// </summary>
    internal static List<string> GetRegionCheckUrls(params string[] domains) =>
        domains
            .Select(RemoteDomainResolver.NormalizeDomain)
            .Where(domain => domain.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(domain => RemoteDomainResolver.JoinUrl(domain, "/api/geoip.php?out=js"))
            .ToList();

    /// <summary>
    /// Tries URLs one at a time and returns the first non-blank region with IsFallback false. An
    /// empty list, or blank answers from every URL, yields ("ru", true). Exceptions from getRegion
    /// are not caught here.
    /// </summary>
    internal static async Task<(string Region, bool IsFallback)> DetectRegionAsync(
        IEnumerable<string> urls,
        Func<string, Task<string>> getRegion)
    {
        foreach (var url in urls)
        {
            var region = await getRegion(url);

            if (!string.IsNullOrWhiteSpace(region))
                return (region, false);
        }

        return ("ru", true);
    }

    /// <summary>
    /// A region outside Constants.SupportedRegions is stored as "global". The fallback flag is
    /// broadcast before the region.
    /// </summary>
    private static void SaveRegion(string region, bool isFallback)
    {
        if (!Constants.SupportedRegions.Contains(region))
            region = "global";

        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(nameof(Settings.Default.IsFallbackRegionSet), isFallback));
        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(key: "Region", value: region));
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Applies one config to local state. Kill switch, connection parameters and auto-connect
    /// priority are only applied when their remote UnixSeconds is newer than the stored time.
    /// Domains, padding, update info and servers are taken on every sync.
    /// </summary>
    private async Task SyncDefaultSettingsAsync(RemoteConfigResponse response, bool isOneBuildAttempt, bool isFreshResponse)
    {
        var region = SettingsProvider.Instance.GetSetting<string>("Region");

        // A missing region is treated as "ru" and recorded as a fallback, so the parameter keys
        // below always have a region.
        if (string.IsNullOrWhiteSpace(region))
        {
            region = "ru";
            SaveRegion(region, isFallback: true);
        }

        // With no config at all, local defaults apply. The one-build check is still recorded, as
        // NoFreshConfig because isFresh is false, which marks this app version as checked.
        if (response is null)
        {
            SetDefaultSettings();

            if (isOneBuildAttempt)
                ApplyOneBuildParams(null, false);

            return;
        }

        // Returns false at once if another sync holds the semaphore. This sync then applies
        // nothing, and its one-build flag stays set, so this instance will not start another
        // one-build attempt.
        var acquired = await LoadingSemaphore.WaitAsync(0);

        if (!acquired)
            return;

        try
        {
            // Flat fetch entries are used when present; otherwise the "settings_windows_{region}"
            // parameter group is used. Either can come back null, and every lookup below then
            // returns null.
            var valueParameters = GetValueParameters(response, region);

            var killSwitchParamsValue = GetValueParameter(region, valueParameters, KillSwitchParamsKeyPattern);
            var maxPaddingParamsValue = GetValueParameter(region, valueParameters, MaxPaddingParamsKeyPattern);
            var vpnParamsValue = GetValueParameter(region, valueParameters, VpnParamsKeyPattern);
            var updateParamsValue = GetValueParameter(region, valueParameters, UpdateParamsKeyPattern);
            var serversByRequestParamsValue = GetValueParameter(region, valueParameters, ServersByRequestParamsKeyPattern);
            var autoConnectParamsValue = GetValueParameter(region, valueParameters, AutoConnectPriorityKeyPattern);
            var remoteWebsiteDomainString = RemoteDomainResolver.NormalizeDomain(GetValueParameter(region, valueParameters, RemoteSiteUrlPattern));
            
            // The ru region reads a separate domain list key.
            var hntWindowsDomString = GetValueParameter(region, valueParameters, region.Equals("ru") ? RemoteConfigWindowsDomRuPattern : RemoteConfigWindowsDomPattern);
            var autoUpdateParamsValue = GetValueParameter(region, valueParameters, AutoUpdateParamsKeyPattern);
            var oneBuildParamsValue = GetValueParameter(region, valueParameters, OneBuildParamsKeyPattern);

            // The config's site URL wins. An empty one falls back to the region default from
            // Constants.DefaultSiteUrls. If neither exists, the empty remote value is assigned,
            // and LoadSettingsAsync later fills in its fixed fallback.
            if (string.IsNullOrWhiteSpace(remoteWebsiteDomainString) &&
                Constants.DefaultSiteUrls.TryGetValue(region, out var defaultWebsiteUrl) &&
                !string.IsNullOrWhiteSpace(defaultWebsiteUrl))
            {
                WebsiteDomain = defaultWebsiteUrl;
            }
            else
            {
                WebsiteDomain = remoteWebsiteDomainString;
            }

            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(nameof(WebsiteDomain), WebsiteDomain));

            // The results may be null, as the null-conditional uses below assume.
            var remoteKillSwitchSetting = ProviderLocator.JsonProvider.DeserializeOrDefault<KillSwitchSetting>(killSwitchParamsValue);
            var remoteConnectionParamsSetting = ProviderLocator.JsonProvider.DeserializeOrDefault<ConnectionParamsSetting>(vpnParamsValue);
            var remoteUpdateSettings = ProviderLocator.JsonProvider.DeserializeOrDefault<UpdateSettingsObj>(updateParamsValue);
            var serversByRequest = ProviderLocator.JsonProvider.DeserializeOrDefault<List<RequestServer>>(serversByRequestParamsValue);
            var currentVersion = Constants.AppVersion.ToString();
            // Picks the first update entry whose inclusive version range contains the running
            // version. For example, 2.5.1 matches a range from 2.5 to 2.6, because 5 < 6 at the
            // second part. A non-numeric version part makes CompareVersions throw, which aborts
            // the sync.
            var updateSetting = remoteUpdateSettings?.Values
                .FirstOrDefault(s => CompareVersions(currentVersion, s.StartVersion) >= 0 &&
                                     CompareVersions(currentVersion, s.FinishVersion) <= 0);

            // Update settings from FB
            if (updateSetting is not null)
            {
                var automationViewModel = ViewModelLocator.UpdateViewModel;
                // The changelog dictionary is rebuilt from the remote entry, so languages missing
                // from it disappear.
                automationViewModel.ChangeLogs.Clear();

                foreach (var cl in updateSetting.ChangeLog)
                {
                    automationViewModel.ChangeLogs[cl.Key] = cl.Value;
                }

                // Trim('"') strips surrounding double quotes, so a stored value of "\"en\""
                // matches the key en.
                var loadedLanguage = SettingsProvider.Instance.GetSetting<string>("CurrentLanguage")
                    .Trim('"');

                if (automationViewModel.ChangeLogs.TryGetValue(loadedLanguage, out var clang))
                {
                    automationViewModel.ChangeLog = clang;
                }

                automationViewModel.UpdateUrl = remoteUpdateSettings?.Link ?? string.Empty;
                automationViewModel.IsUpdateVisible = true;
            }

            // A parsable value such as "64" is used. A missing or non-numeric value falls back to
            // HardSettings.DefaultMaxPadding. A developer override inside SetMaxPadding beats
            // both.
            SetMaxPadding(short.TryParse(maxPaddingParamsValue, out var maxPaddingValue)
                ? maxPaddingValue
                : HardSettings.DefaultMaxPadding);

            var isApiDomainEmpty = string.IsNullOrWhiteSpace(ApiDomain);

            // HardApiDomainSet defaults to true when it was never stored, so the first sync always
            // takes the domain from the config. Clearing the flag afterward keeps later syncs from
            // overwriting the domain unless EnsureApiDomain sets the flag again.
            if (isApiDomainEmpty || SettingsProvider.Instance.GetSetting<bool>("HardApiDomainSet", defaultValue: true))
            {
                SettingsProvider.Instance.SetSetting("HardApiDomainSet", false);
                // Picks the domain for this install's group from the config's domain list,
                // recomputing and broadcasting the group if needed.
                var remoteHntWindowsDomString = GetDomain(hntWindowsDomString);

                if (!string.IsNullOrWhiteSpace(remoteHntWindowsDomString))
                {
                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage(nameof(ApiDomain), remoteHntWindowsDomString));
                    ApiDomain = remoteHntWindowsDomString;
                }
                else
                {
                    // With no usable remote domain, the global hard-coded domain is persisted
                    // directly and announced with a SettingsChangedMessage instead of a
                    // ChangeSettingsMessage.
                    remoteHntWindowsDomString = HardSettings.DefaultDomains["global"];
                    ApiDomain = remoteHntWindowsDomString;

                    SettingsProvider.Instance.SetSetting(nameof(ApiDomain), remoteHntWindowsDomString);
                    WeakReferenceMessenger.Default.Send(new SettingsChangedMessage(nameof(ApiDomain), remoteHntWindowsDomString, false));
                }
            }

            var remoteWindowsUpdate = ProviderLocator.JsonProvider.DeserializeOrDefault<AutoUpdateSetting>(autoUpdateParamsValue);
            
            // An update is offered only when the remote version is strictly newer, a URL is given
            // and an API domain exists. For example, running 2.5.1 with NewVersion 2.6 qualifies,
            // but NewVersion 2.5.1 does not.
            if (remoteWindowsUpdate is not null &&
                !string.IsNullOrWhiteSpace(remoteWindowsUpdate.NewVersion) &&
                CompareVersions(currentVersion, remoteWindowsUpdate.NewVersion) < 0 &&
                !string.IsNullOrWhiteSpace(remoteWindowsUpdate.Url) &&
                !string.IsNullOrWhiteSpace(ApiDomain))
            {
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("NewVersionVisible", true));

                var newAvailableVersion = SettingsProvider.Instance.GetSetting("NewAvailableVersion", string.Empty);
                
                // With auto-update on, the dialog flag is raised only when the remote version is
                // newer than the last recorded NewAvailableVersion, so each new version triggers
                // it once.
                if (SettingsProvider.Instance.GetSetting("AutoUpdate", false))
                {
                    if (string.IsNullOrWhiteSpace(newAvailableVersion) ||
                        ServiceLocator.TextService.CompareVersions(newAvailableVersion, remoteWindowsUpdate.NewVersion) < 0)
                    {
                        SettingsProvider.Instance.SetSetting("NeedDisplayUpdateDialog", true);
                    }
                }

                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("UpdateEndpoint", remoteWindowsUpdate.Url));
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("NewAvailableVersion", remoteWindowsUpdate.NewVersion));
            }

            // KillSwitch timestamp
            if (remoteKillSwitchSetting?.UnixSeconds > (long)Settings.Default.KillSwitchTime &&
                Enum.TryParse(remoteKillSwitchSetting.Value, out KillSwitchMode remoteKillSwitchMode))
            {
                Settings.Default.KillSwitch = (byte)remoteKillSwitchMode;
                Settings.Default.KillSwitchTime = (ulong)remoteKillSwitchSetting.UnixSeconds.Value;
            }

            // ConnectionParams timestamp
            if (remoteConnectionParamsSetting?.UnixSeconds > (long)Settings.Default.VpnSettingsTime)
            {
                // Only the first valid entry counts. VpnSettingsTime moves forward only when such
                // an entry exists, so a timestamp whose entries are all invalid is examined again
                // on the next sync.
                var remoteCP = remoteConnectionParamsSetting.Values
                    .FirstOrDefault(v => v.IsValid());

                if (remoteCP is not null)
                {
                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("Protocol", (byte)remoteCP.ParsedProtocol));
                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("VpnSettingsTime", (ulong)remoteConnectionParamsSetting.UnixSeconds.Value));

                    _selectedProtocol = remoteCP.ParsedProtocol;

                    var obfuscationProvider = ProviderLocator.ObfuscationProvider;

                    var remotePObfuscations = remoteCP.ParsedObfuscations;

                    if (remotePObfuscations is not null && remotePObfuscations.Count > 0)
                    {
                        obfuscationProvider.SaveObfuscations(remoteCP.ParsedObfuscations);
                    }
                    else if (remoteCP.ParsedProtocol != VpnProtocol.None)
                    {
                        obfuscationProvider.Obfuscations.Add("chameleon_1");
                        obfuscationProvider.Obfuscations.Add("chameleon_2");
                        obfuscationProvider.Obfuscations.Add("awg2s4");
                        obfuscationProvider.Obfuscations.Add("Vless");
                    }

                    WeakReferenceMessenger.Default.Send(new LoadedDefaultProtocolFromFbMessage(remoteCP.ParsedProtocol));
                }
            }

            // Runs after the general connection parameters, so a Found one-build entry is the last
            // protocol broadcast.
            if (isOneBuildAttempt)
                ApplyOneBuildParams(oneBuildParamsValue, isFreshResponse);

            if (serversByRequest is not null)
            {
                ServersByRequest.Clear();

                // Groups entries by Code and keeps the first per code. The icon is looked up in
                // application resources by the code, with an empty key used for a null code.
                ServersByRequest.AddRange(serversByRequest
                    .GroupBy(s => s.Code)
                    .Select(g =>
                    {
                        var server = g.First();
                        return new ServerByRequest()
                        {
                            CountryCode = g.Key,
                            CountryNameEn = server.NameEn,
                            CountryNameRu = server.NameRu,
                            IconPath = Application.Current.Resources[g.Key ?? ""] as DrawingImage
                        };
                    }));

                WeakReferenceMessenger.Default.Send(new SettingsChangedMessage(nameof(ServersByRequest), ServersByRequest));
            }

            var autoConnectSetting = ProviderLocator.JsonProvider.DeserializeOrDefault<ConnectionParamsSetting>(autoConnectParamsValue);
            // Logs -1 when the auto-connect setting is absent or unparsable.
            ServiceLocator.Logger.LogInformation($"AutoConnect count: {autoConnectSetting?.Values.Count ?? -1}");
            
            if (autoConnectSetting?.Values is { Count: > 0 })
            {
                var localAutoConnectUpdateTime = SettingsProvider.Instance.GetSetting<long>("AutoConnectPriorityTime");

                // The raw JSON text is stored, not a re-serialized object, and only when the
                // remote timestamp is newer than AutoConnectPriorityTime.
                if (autoConnectSetting.UnixSeconds > localAutoConnectUpdateTime)
                {
                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("AutoConnectPriority", autoConnectParamsValue ?? string.Empty));
                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("AutoConnectPriorityTime", autoConnectSetting.UnixSeconds.GetValueOrDefault()));
                }
            }

            // Reached only after a complete sync, which then rewrites the same "remote_config"
            // file that LoadCachedConfigFromFile reads.
            _cachedResponse = response;

            JsonFileHelper.WriteJson(response, Models.Constants.Constants.AppDataVersionFolder, "remote_config");
        }
        finally
        {
            // Reached only after a successful acquire, because the skip path returns before the
            // try.
            LoadingSemaphore.Release();
        }
    }

    /// <summary>
    /// True only when the stored checked version differs from the app version and this is the first
    /// caller in this instance.
    /// </summary>
    private bool TryStartOneBuildAttempt()
    {
        if (!IsOneBuildCheckPending())
            return false;

        return Interlocked.Exchange(ref _oneBuildAttemptStarted, 1) == 0;
    }

    /// <summary>
    /// Starts at NoFreshConfig and resolves parameters only from a fresh reply. Whatever the
    /// outcome, including an exception, the finally block records the current version as checked,
    /// so this build never repeats the check. For example, a config with no entry for the version
    /// logs RC1B-4.
    /// </summary>
    private void ApplyOneBuildParams(string? oneBuildSettings, bool isFreshResponse)
    {
        var currentVersion = Constants.AppVersion.ToString();
        var result = OneBuildParamsResult.NoFreshConfig;

        try
        {
            if (isFreshResponse)
            {
                result = ResolveOneBuildParams(oneBuildSettings, currentVersion, out var setting);

                if (result == OneBuildParamsResult.Found && setting is not null)
                {
                    WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("Protocol", (byte)setting.ParsedProtocol));
                    _selectedProtocol = setting.ParsedProtocol;

                    var parsedObfuscations = setting.ParsedObfuscations;

                    if (parsedObfuscations is { Count: > 0 })
                    {
                        ProviderLocator.ObfuscationProvider.SaveProtocolObfuscations(setting.ParsedProtocol, setting.ParsedObfuscations);
                    }

                    WeakReferenceMessenger.Default.Send(new LoadedDefaultProtocolFromFbMessage(setting.ParsedProtocol));
                }
            }
        }
        catch (Exception)
        {
            result = OneBuildParamsResult.ApplyFailed;
        }
        finally
        {
            SettingsProvider.Instance.SetSetting("OneBuildParamsVersion", currentVersion, needSave: true);
        }

        _logger.LogInformation($"RC1B-{(int)result}");
    }

    private static bool IsOneBuildCheckPending()
    {
        var checkedVersion = SettingsProvider.Instance.GetSetting<string>("OneBuildParamsVersion", string.Empty);
        var appVersion = Constants.AppVersion.ToString();

        return IsOneBuildCheckPending(checkedVersion, appVersion);
    }

    /// <summary>
    /// An exact ordinal comparison, so a never-stored (null or empty) version is pending, and so is
    /// any differently formatted version string.
    /// </summary>
    internal static bool IsOneBuildCheckPending(string? checkedVersion, string appVersion) =>
        !string.Equals(checkedVersion, appVersion, StringComparison.Ordinal);

    /// <summary>
    /// Blank input gives NoEntry. Unparsable JSON or a literal null gives InvalidJson. Entries with
    /// an exactly matching Version are filtered; none gives NoEntry; the first valid one gives
    /// Found; and matches that are all invalid give InvalidEntry.
    /// </summary>
    internal static OneBuildParamsResult ResolveOneBuildParams(
        string? json,
        string appVersion,
        out ProtocolObfuscationSetting? setting)
    {
        setting = null;

        if (string.IsNullOrWhiteSpace(json))
            return OneBuildParamsResult.NoEntry;

        List<ProtocolObfuscationSetting>? entries;

        try
        {
            entries = System.Text.Json.JsonSerializer.Deserialize<List<ProtocolObfuscationSetting>>(json);
        }
        catch (Exception)
        {
            return OneBuildParamsResult.InvalidJson;
        }

        if (entries is null)
            return OneBuildParamsResult.InvalidJson;

        var matches = entries
            .Where(e => e is not null && string.Equals(e.Version, appVersion, StringComparison.Ordinal))
            .ToList();

        if (matches.Count == 0)
            return OneBuildParamsResult.NoEntry;

        setting = matches.FirstOrDefault(v => v.IsValid());

        if (setting is not null)
            return OneBuildParamsResult.Found;

        return OneBuildParamsResult.InvalidEntry;
    }

    /// <summary>
    /// The group is recomputed from GroupIdentifier when none is stored or the stored one is a
    /// hard-coded default. The flag is then cleared, and the resolver picks the domain for that
    /// group.
    /// </summary>
    private string GetDomain(string domainsString, bool needToSaveGroupNumber = true)
    {
        var groupNumber = SettingsProvider.Instance.GetSetting<int>("GroupNumber", defaultValue: -1);

        if (groupNumber == -1 || SettingsProvider.Instance.GetSetting<bool>("HardGroupNumberSet", false))
        {
            SettingsProvider.Instance.SetSetting("HardGroupNumberSet", false);
            groupNumber = GroupIdentifier.GetGroup();

            if (needToSaveGroupNumber)
            {
                WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("GroupNumber", groupNumber));
            }
        }

        return RemoteDomainResolver.ExtractDomainForGroup(domainsString, groupNumber);
    }

    /// <summary>
    /// For a missing key, FirstOrDefault returns a default pair whose Value is null, so the result
    /// is null. The key comparison is ordinal and case-sensitive.
    /// </summary>
    internal static string? GetValueParameter(string region, Dictionary<string, BaseParameter>? valueParameters, string pattern)
    {
        var parameterKey = string.Format(pattern, region);
        return valueParameters?.FirstOrDefault(p => p.Key.Equals(parameterKey)).Value?.DefaultValue?.Value;
    }

    /// <summary>
    /// Flat Entries, which fetch replies carry, take priority and are wrapped into the
    /// BaseParameter shape so that GetValueParameter reads both formats the same way.
    /// </summary>
    private static Dictionary<string, BaseParameter>? GetValueParameters(RemoteConfigResponse response, string region)
    {
        if (response.Entries is not null)
        {
            return response.Entries.ToDictionary(e => e.Key, e => new BaseParameter
            {
                DefaultValue = new BaseParameter.DefaultValueBase()
                {
                    Value = e.Value
                }
            });
        }

        var groupName = string.Format(GroupNamePattern, region);
        return response.ParameterGroups?.FirstOrDefault(pg => pg.Key.Equals(groupName)).Value?.Parameters;
    }

    /// <summary>
    /// Reuses the stored id unless needCreate is true or none is stored. A new id is a 32-character
    /// hex GUID, broadcast for storage.
    /// </summary>
    private static string? GetOrCreateAppInstanceId(bool needCreate = false)
    {
        string? appInstanceId;

        if (!needCreate)
        {
            appInstanceId = SettingsProvider.Instance.GetSetting<string?>("FirebaseAppInstanceId");

            if (!string.IsNullOrWhiteSpace(appInstanceId))
                return appInstanceId;
        }

        appInstanceId = Guid.NewGuid().ToString("N");

        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("FirebaseAppInstanceId", appInstanceId));

        return appInstanceId;
    }

    /// <summary>
    /// Returns the config and whether it counts as fresh. A fresh result is a parsed fetch, or a
    /// NO_CHANGE reply with the cache. Skipped and failed fetches return the cache as not fresh.
    /// </summary>
    private async Task<(RemoteConfigResponse? response, bool isFreshResponse)> GetRemoteConfigAsync(bool forceFetch)
    {
        // The disk cache is read at most until a config is in memory.
        if (_cachedResponse is null)
            _cachedResponse = LoadCachedConfigFromFile();

        var nextAllowedTimestamp = SettingsProvider.Instance.GetSetting<long>("FirebaseRequestNextTimestamp", 0);

        // Unless forced, the TTL resolver decides from the cache state and the persisted
        // next-allowed timestamp whether to contact the network.
        if (!forceFetch &&
            !RemoteConfigTtlResolver.ShouldFetch(
                hasCachedConfig: _cachedResponse is not null,
                nextAllowedUnixSeconds: nextAllowedTimestamp,
                DateTimeOffset.Now.ToUnixTimeSeconds()))
        {
            _logger.LogInformation($"Skipping Firebase fetch — next allowed after {DateTimeOffset.FromUnixTimeSeconds(nextAllowedTimestamp):O}");
            return (_cachedResponse, false);
        }

        // The install counts as a first run while the IsFirstRun setting is still false. The
        // setting is flipped and saved at once, so only the first fetch of the first launch gets 4
        // attempts, waiting 3000, 5000 and 10000 ms between them.
        var isFirstRun = !Settings.Default.IsFirstRun;
        var useExtendedRetry = isFirstRun && _isFirstFetchInSession;
        var maxAttempts = useExtendedRetry ? 4 : 1;
        var delays = new[] { 3000, 5000, 10000 };
        if (isFirstRun)
        {
            Settings.Default.IsFirstRun = true;
            Settings.Default.Save();
        }

        _isFirstFetchInSession = false;

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            _logger.LogInformation($"Get remote config. Attempt: {attempt}");

            try
            {
                var remoteConfigContent = new StringContent(System.Text.Json.JsonSerializer.Serialize(new
                {
                    app_instance_id = GetOrCreateAppInstanceId(needCreate: SettingsProvider.Instance.GetSetting<int>("GroupNumber", defaultValue: -1) == -1 || SettingsProvider.Instance.GetSetting<bool>("HardApiDomainSet", false)),
                    app_signature = "<FIREBASE_APP_ID>"
                }), Encoding.UTF8, "application/json");

                var configResponse = await _httpClient.PostAsync("https://firebaseremoteconfig.googleapis.com/v1/projects/<FIREBASE_PROJECT_NUMBER>/namespaces/firebase:fetch?key=<FIREBASE_API_KEY>", remoteConfigContent);

                var contentString = await configResponse.Content.ReadAsStringAsync();

                // Rate limiting is detected both from marker text in the body and from HTTP 429.
                if (contentString.Contains("RATE_LIMIT_EXCEEDED") ||
                    contentString.Contains("rateLimitExceeded") ||
                    contentString.Contains("Quota exceeded") ||
                    configResponse.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                {
                    if (attempt < maxAttempts)
                    {
                        // Attempt n waits delays[n-1] before retrying. With four attempts, the
                        // waits before attempts 2, 3 and 4 are 3, 5 and 10 seconds.
                        var delay = attempt <= delays.Length ? delays[attempt - 1] : 10000;
                        _logger.LogInformation($"Rate limit hit. Retrying {attempt}/{maxAttempts - 1} in {delay}ms...");
                        await Task.Delay(delay);
                        continue;
                    }

                    _consecutiveRateLimitErrors++;
                    // Exponential backoff: 120s, 240s, 480s, 960s, 1920s (max ~32 min)
                    var backoffSeconds = RateLimitBackoffSeconds * Math.Pow(2, Math.Min(_consecutiveRateLimitErrors - 1, 4));
                    _rateLimitBackoffUntil = DateTimeOffset.Now.AddSeconds(backoffSeconds);
                    _logger.LogInformation($"Rate limit exceeded (attempt {_consecutiveRateLimitErrors}). Backing off for {backoffSeconds:F0} seconds.");

                    // The cache is returned as not fresh, so the caller keeps the one-hour retry
                    // scheduled here instead of applying the config TTL.
                    var cachedForRateLimit = _cachedResponse ?? LoadCachedConfigFromFile();

                    if (cachedForRateLimit is null)
                        _logger.LogInformation("No cached config available after rate limit. Will use hard-coded defaults.");                    ScheduleRetryAfterFailedFetch();
                    return (cachedForRateLimit, false);
                }

                // Any reply that is not rate-limited resets the counters, even if its body later
                // fails to parse.
                _lastSuccessfulFetch = DateTimeOffset.Now;
                _consecutiveRateLimitErrors = 0;
                _rateLimitBackoffUntil = DateTimeOffset.MinValue;

                RemoteConfigResponse? remoteResponse = null;

                try
                {
                    // A parse failure is logged and leaves remoteResponse null, which leads to the
                    // one-hour retry and a (null, false) result.
                    remoteResponse = ResponseParser.Deserialize<RemoteConfigResponse>(contentString, throwException: true);
                }
                catch (Exception ex)
                {
                    ServiceLocator.Logger.LogError("Failed to deserialize Remote Config. " + ex.Message);
                }

                // NO_CHANGE returns the cache as fresh, so the TTL is renewed. If nothing is
                // cached, this yields (null, true), and ScheduleNextFetch falls back to the last
                // known frequency.
                if (remoteResponse?.State == "NO_CHANGE")
                {
                    _logger.LogInformation("Remote config unchanged. Using cached config.");
                    return (_cachedResponse, true);
                }

                if (remoteResponse is not null)
                {
                    _logger.LogInformation("Successfully received remote config from Firebase.");
                    _cachedResponse = remoteResponse;
                    JsonFileHelper.WriteJson(remoteResponse, Models.Constants.Constants.AppDataVersionFolder, "remote_config");
                }
                else
                {
                    ScheduleRetryAfterFailedFetch();
                }

                return (remoteResponse, remoteResponse is not null);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to read remote config (Attempt {attempt}): {ex.Message}");

                if (attempt < maxAttempts)
                {
                    await Task.Delay(attempt <= delays.Length ? delays[attempt - 1] : 10000);
                    continue;
                }

                // The message text is matched case-sensitively, so only those exact substrings
                // extend the backoff.
                if (ex.Message.Contains("429") || ex.Message.Contains("rate") || ex.Message.Contains("quota"))
                {
                    _consecutiveRateLimitErrors++;
                    var backoffSeconds = RateLimitBackoffSeconds * Math.Pow(2, Math.Min(_consecutiveRateLimitErrors - 1, 4));
                    _rateLimitBackoffUntil = DateTimeOffset.Now.AddSeconds(backoffSeconds);
                    _logger.LogInformation($"Rate limit error detected in exception. Backing off for {backoffSeconds:F0} seconds.");
                }

                var cachedFallback = _cachedResponse ?? LoadCachedConfigFromFile();

                if (cachedFallback is null)
                    _logger.LogInformation("No cached config available after exception. Will use hard-coded defaults.");

                ScheduleRetryAfterFailedFetch();
                return (cachedFallback, false);
            }
        }

        return (null, false);
    }

    /// <summary>
    /// Uses the config's frequency for the current region, or the last stored one when the reply is
    /// null, and persists both the frequency and the next allowed fetch time.
    /// </summary>
    private void ScheduleNextFetch(RemoteConfigResponse? response)
    {
        var region = SettingsProvider.Instance.GetSetting<string>("Region", string.Empty);
        var lastKnownSeconds = SettingsProvider.Instance.GetSetting<int>("FirebaseUpdateFrequencySeconds", 3600);
        var freshSeconds = ResolveFetchFrequencySeconds(response, region, lastKnownSeconds);

        var nextAllowedUnix = RemoteConfigTtlResolver.NextAllowedFetchUnixSeconds(
            DateTimeOffset.Now.ToUnixTimeSeconds(),
            freshSeconds);

        SettingsProvider.Instance.SetSetting("FirebaseUpdateFrequencySeconds", freshSeconds, needSave: true);
        SettingsProvider.Instance.SetSetting("FirebaseRequestNextTimestamp", nextAllowedUnix, needSave: true);

        _logger.LogInformation(
            $"Remote config TTL = {freshSeconds} s (region {region}). Next fetch allowed after {DateTimeOffset.FromUnixTimeSeconds(nextAllowedUnix):O}");
    }

    /// <summary>
    /// After a failure, the next fetch is allowed one hour later, whatever frequency the config
    /// set.
    /// </summary>
    private void ScheduleRetryAfterFailedFetch()
    {
        var nextAllowedUnix = RemoteConfigTtlResolver.NextAllowedFetchUnixSeconds(
            DateTimeOffset.Now.ToUnixTimeSeconds(),
            3600);

        SettingsProvider.Instance.SetSetting("FirebaseRequestNextTimestamp", nextAllowedUnix, needSave: true);

        _logger.LogInformation($"Firebase fetch failed. Next try allowed after {DateTimeOffset.FromUnixTimeSeconds(nextAllowedUnix):O}");
    }

    /// <summary>
    /// A null config keeps a positive last known value, and 0 or a negative value becomes 3600.
    /// Otherwise the region's "config_frequency_windows_{region}" text is passed to the resolver,
    /// even when it is missing.
    /// </summary>
    internal static int ResolveFetchFrequencySeconds(RemoteConfigResponse? response, string region, int lastKnownSeconds)
    {
        if (response is null)
            return lastKnownSeconds > 0 ? lastKnownSeconds : 3600;

        var valueParameters = GetValueParameters(response, region);
        var frequencyRaw = GetValueParameter(
            region,
            valueParameters,
            "config_frequency_windows_{0}");

        return RemoteConfigTtlResolver.ResolveUpdateFrequencySeconds(frequencyRaw);
    }

    /// <summary>
    /// Reads the "remote_config" file under the versioned app-data folder. Parse errors do not
    /// throw, and IO errors are logged; both end with null.
    /// </summary>
    private RemoteConfigResponse? LoadCachedConfigFromFile()
    {
        try
        {
            var path = Path.Combine(Models.Constants.Constants.AppDataVersionFolder, "remote_config");

            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                _logger.LogInformation("Loaded remote config from cached file.");
                return ResponseParser.Deserialize<RemoteConfigResponse>(json, throwException: false);
            }
            else
            {
                _logger.LogInformation("Cached config file does not exist. Returning null.");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to load cached config from file: " + ex.Message);
        }

        return null;
    }

    private void SetMaxPadding(short value)
    {
        // With the developer lock off and a developer padding other than -1, that padding wins.
        // For example, a developer value of 200 beats a remote value of 64.
        MaxPadding = !Settings.Default.DeveloperModeLock && Settings.Default.DeveloperModeMaxPadding != -1
            ? Settings.Default.DeveloperModeMaxPadding
            : value;
    }

    private void OnDeveloperModeSettingsChanged(object recipient, DeveloperModeSettingsChangedMessage message)
    {
        // While the lock is on, developer messages change nothing.
        if (Settings.Default.DeveloperModeLock)
            return;

        if (message.MaxPadding != -1)
            MaxPadding = message.MaxPadding;

        // The domain only reaches _apiDomain through the setter; this handler does not persist it.
        if (!string.IsNullOrWhiteSpace(message.Domain))
            ApiDomain = message.Domain;
    }

    /// <summary>
    /// Compares dot-separated integer parts, treating missing parts as 0, so "1.2" equals "1.2.0"
    /// and "1.10" is greater than "1.9". The sign of the first differing part decides. A
    /// non-numeric part such as "1.2-beta" makes int.Parse throw.
    /// </summary>
    private int CompareVersions(string version1, string version2)
    {
        var v1Parts = version1.Split('.').Select(int.Parse).ToArray();
        var v2Parts = version2.Split('.').Select(int.Parse).ToArray();

        for (var i = 0; i < Math.Max(v1Parts.Length, v2Parts.Length); i++)
        {
            var part1 = (i < v1Parts.Length) ? v1Parts[i] : 0;
            var part2 = (i < v2Parts.Length) ? v2Parts[i] : 0;

            if (part1 != part2)
            {
                return part1.CompareTo(part2);
            }
        }

        return 0;
    }

    private void OnRequestToResetSettings(object recipient, RequestToResetSettingsMessage message)
    {
        // A reset always forces every gated default except the auto-connect priority.
        SetDefaultSettings(true);
    }

    #endregion
}
