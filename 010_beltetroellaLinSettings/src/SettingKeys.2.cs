/*
 * Defines the string keys under which settings are stored and read, so every caller names a
 * setting through one shared constant instead of a literal. All but two values come from nameof
 * and so equal the member's own name. One exception is a key whose casing differs from its member
 * name, and the other is a composite format pattern that yields one key per argument. Because
 * nameof ties each value to its identifier, renaming one of those members changes the key string
 * itself, and anything looked up under the old string no longer matches.
 */
namespace beltetro.ellaLin.Settings;

/// <summary>
/// Holds keys only; the type of each setting's value is not declared here but is fixed by whatever
/// SettingsProvider first stores under it, and later SetSetting writes of another type throw.
/// </summary>
public static class SettingKeys
{
    /// <summary>
    /// nameof(Region) compiles to the constant string "Region", so the key is known at compile time
    /// and can be used in switch cases and attributes.
    /// </summary>
    public const string Region = nameof(Region);
    public const string ApiDomain = nameof(ApiDomain);
    public const string GroupNumber = nameof(GroupNumber);
    public const string Protocol = nameof(Protocol);
    public const string SelectedCodeExpires = nameof(SelectedCodeExpires);
    public const string CurrentLanguage = nameof(CurrentLanguage);
    public const string DeveloperModeLock = nameof(DeveloperModeLock);
    public const string UserEmail = nameof(UserEmail);
    public const string SelectedCode = nameof(SelectedCode);
    /// <summary>
    /// The proxy keys are separate entries, so each proxy setting is read and written on its own
    /// rather than as one stored object.
    /// </summary>
    public const string ProxyType = nameof(ProxyType);
    public const string ProxyEnabled = nameof(ProxyEnabled);
    public const string ProxyForOVpnEnabled = nameof(ProxyForOVpnEnabled);
    public const string ProxyHost = nameof(ProxyHost);
    public const string ProxyPort = nameof(ProxyPort);
    public const string ProxyAuthenticationEnabled = nameof(ProxyAuthenticationEnabled);
    public const string ProxyAuthenticationUsername = nameof(ProxyAuthenticationUsername);
    public const string ProxyAuthenticationPassword = nameof(ProxyAuthenticationPassword);
    public const string AuthToken = nameof(AuthToken);
    /// <summary>
    /// Spelled with a lowercase c, unlike its member name; SettingsProvider's dictionary uses the
    /// default case-sensitive string comparer, so "AutoConnect" and "Autoconnect" would be separate
    /// entries.
    /// </summary>
    public const string AutoConnect = "Autoconnect";
    public const string AutomationSelectedServerId = nameof(AutomationSelectedServerId);
    public const string MinimizeOnConnect = nameof(MinimizeOnConnect);
    public const string SystemLaunch = nameof(SystemLaunch);
    /// <summary>
    /// This is a composite format string with one placeholder rather than a key;
    /// string.Format(CountriesPattern, "abc") gives "countries_abc", so each argument value gets
    /// its own entry.
    /// </summary>
    public const string CountriesPattern = "countries_{0}";
    public const string CurrentTheme = nameof(CurrentTheme);
    public const string L2TpPptpPassword = nameof(L2TpPptpPassword);
    public const string WebsiteDomain = nameof(WebsiteDomain);
    public const string ServersByRequest = nameof(ServersByRequest);
    public const string SelectedServerId = nameof(SelectedServerId);
    public const string IsProxyValid = nameof(IsProxyValid);
    public const string IsServerListFullyLoaded = nameof(IsServerListFullyLoaded);
    public const string OpenVpnConfigFileNamesJson = nameof(OpenVpnConfigFileNamesJson);
    public const string Obfuscations = nameof(Obfuscations);
    public const string IsOnBoardingShown = nameof(IsOnBoardingShown);
    public const string IsSelectedServerOptimal = nameof(IsSelectedServerOptimal);
    public const string SelectedCodeActivatedTimestamp = nameof(SelectedCodeActivatedTimestamp);
    public const string NextUpdateServerListTimeStamp = nameof(NextUpdateServerListTimeStamp);
    public const string KillSwitch = nameof(KillSwitch);
    public const string LastConnectedServerId = nameof(LastConnectedServerId);
    public const string Encryption = nameof(Encryption);
    public const string DnsServer = nameof(DnsServer);
    public const string SelectedServerName = nameof(SelectedServerName);
    public const string SelectedServerCountryCode = nameof(SelectedServerCountryCode);
    public const string VpnSettingsTime = nameof(VpnSettingsTime);
    public const string NeedShowScaleAttentionDialog = nameof(NeedShowScaleAttentionDialog);
    public const string NextTimeToDeleteLogs = nameof(NextTimeToDeleteLogs);
    public const string NextTimeToGetFbParams = nameof(NextTimeToGetFbParams);
    public const string AutoUpdate = nameof(AutoUpdate);
    public const string UpdateEndpoint = nameof(UpdateEndpoint);
    public const string SplitTunnelIpAddressesJson = nameof(SplitTunnelIpAddressesJson);
    public const string SplitTunnelIpIncludeMode = nameof(SplitTunnelIpIncludeMode);
    public const string SplitTunnelAppPathsJson = nameof(SplitTunnelAppPathsJson);
    public const string SplitTunnelAppExcludeMode = nameof(SplitTunnelAppExcludeMode);
    public const string FirebaseAppInstanceId = nameof(FirebaseAppInstanceId);
    public const string VpnCp = nameof(VpnCp);
    public const string RoutesJson = nameof(RoutesJson);
    public const string LocalNetworkEnabled = nameof(LocalNetworkEnabled);
    public const string AutoConnectPriority = nameof(AutoConnectPriority);
    public const string AutoConnectPriorityTime = nameof(AutoConnectPriorityTime);
    public const string LastSuccessfulAutoProtocol = nameof(LastSuccessfulAutoProtocol);
    public const string LastSuccessfulAutoObfuscations = nameof(LastSuccessfulAutoObfuscations);
    public const string NewAvailableVersion = nameof(NewAvailableVersion);
    public const string NewVersionVisible = nameof(NewVersionVisible);
    public const string PreviousInstallerPath = nameof(PreviousInstallerPath);
    public const string PreviousVersion = nameof(PreviousVersion);
    public const string LastUpdatedServerListTimestamp = nameof(LastUpdatedServerListTimestamp);
    public const string IsFirstRun = nameof(IsFirstRun);
    public const string HardApiDomainSet = nameof(HardApiDomainSet);
    public const string HardGroupNumberSet = nameof(HardGroupNumberSet);
    public const string ServerUpdatedInBackground = nameof(ServerUpdatedInBackground);
    public const string NeedDisplayUpdateDialog = nameof(NeedDisplayUpdateDialog);
}
