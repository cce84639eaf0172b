/*
 * Defines the string keys under which settings are stored in SettingsProvider's dictionary and
 * carried in change messages. Each key is a compile-time constant, so its string is copied into
 * the code that uses it, and changing a value reaches another assembly only after that assembly is
 * rebuilt. The dictionary compares keys with the default case-sensitive string comparer, so a key
 * matches only its exact spelling.
 */
namespace beltetro.ellaLin.Settings;

/// <summary>
/// Holds only constants and cannot be instantiated; adding a key needs no registration anywhere,
/// since SettingsProvider accepts any string key.
/// </summary>
public static class SettingKeys
{
    /// <summary>
    /// Once a key holds a value, SettingsProvider.SetSetting throws if it is given a value of
    /// another type for that key, so in practice each key here stays tied to one value type.
    /// </summary>
    public const string Region = "Region";
    public const string ApiDomain = "ApiDomain";
    public const string GroupNumber = "GroupNumber";
    public const string Protocol = "Protocol";
    public const string SelectedCodeExpires = "SelectedCodeExpires";
    public const string CurrentLanguage = "CurrentLanguage";
    public const string DeveloperModeLock = "DeveloperModeLock";
    public const string DeveloperModeDomain = "DeveloperModeDomain";
    public const string DeveloperModeMaxPadding = "DeveloperModeMaxPadding";
    public const string UserEmail = "UserEmail";
    public const string SelectedCode = "SelectedCode";
    public const string ProxyType = "ProxyType";
    public const string ProxyEnabled = "ProxyEnabled";
    public const string ProxyForOVpnEnabled = "ProxyForOVpnEnabled";
    public const string ProxyHost = "ProxyHost";
    public const string ProxyPort = "ProxyPort";
    public const string ProxyAuthenticationEnabled = "ProxyAuthenticationEnabled";
    public const string ProxyAuthenticationUsername = "ProxyAuthenticationUsername";
    public const string ProxyAuthenticationPassword = "ProxyAuthenticationPassword";
    public const string AuthToken = "AuthToken";
    /// <summary>
    /// The stored string is "Autoconnect" with a lower-case c, unlike the constant's name; code
    /// that writes the key by hand instead of using this constant must match that casing to find
    /// the entry.
    /// </summary>
    public const string AutoConnect = "Autoconnect";
    public const string AutomationSelectedServerId = "AutomationSelectedServerId";
    public const string MinimizeOnConnect = "MinimizeOnConnect";
    public const string SystemLaunch = "SystemLaunch";
    /// <summary>
    /// A composite format string with one placeholder, {0}, rather than a key by itself; it yields
    /// one key per filled-in value, e.g. string.Format(CountriesPattern, "x") gives "countries_x".
    /// </summary>
    public const string CountriesPattern = "countries_{0}";
    public const string CurrentTheme = "CurrentTheme";
    public const string L2TpPptpPassword = "L2TpPptpPassword";
    public const string WebsiteDomain = "WebsiteDomain";
    public const string ServersByRequest = "ServersByRequest";
    public const string SelectedServerId = "SelectedServerId";
    public const string IsProxyValid = "IsProxyValid";
    public const string IsServerListFullyLoaded = "IsServerListFullyLoaded";
    public const string OpenVpnConfigFileNamesJson = "OpenVpnConfigFileNamesJson";
    public const string Obfuscations = "Obfuscations";
    public const string IsOnBoardingShown = "IsOnBoardingShown";
    public const string IsSelectedServerOptimal = "IsSelectedServerOptimal";
    public const string SelectedCodeActivatedTimestamp = "SelectedCodeActivatedTimestamp";
    public const string NextUpdateServerListTimeStamp = "NextUpdateServerListTimeStamp";
    public const string KillSwitch = "KillSwitch";
    public const string LastConnectedServerId = "LastConnectedServerId";
    public const string Encryption = "Encryption";
    public const string DnsServer = "DnsServer";
    public const string SelectedServerName = "SelectedServerName";
    public const string SelectedServerCountryCode = "SelectedServerCountryCode";
    public const string VpnSettingsTime = "VpnSettingsTime";
    public const string NeedShowScaleAttentionDialog = "NeedShowScaleAttentionDialog";
    public const string NextTimeToDeleteLogs = "NextTimeToDeleteLogs";
    public const string NextTimeToGetFbParams = "NextTimeToGetFbParams";
    public const string AutoUpdate = "AutoUpdate";
    public const string UpdateEndpoint = "UpdateEndpoint";
    public const string SplitTunnelIpAddressesJson = "SplitTunnelIpAddressesJson";
    public const string SplitTunnelIpIncludeMode = "SplitTunnelIpIncludeMode";
    public const string SplitTunnelAppPathsJson = "SplitTunnelAppPathsJson";
    public const string SplitTunnelAppExcludeMode = "SplitTunnelAppExcludeMode";
    public const string FirebaseAppInstanceId = "FirebaseAppInstanceId";
    public const string VpnCp = "VpnCp";
    public const string RoutesJson = "RoutesJson";
    public const string LocalNetworkEnabled = "LocalNetworkEnabled";
    public const string AutoConnectPriority = "AutoConnectPriority";
    public const string AutoConnectPriorityTime = "AutoConnectPriorityTime";
    public const string LastSuccessfulAutoProtocol = "LastSuccessfulAutoProtocol";
    public const string LastSuccessfulAutoObfuscations = "LastSuccessfulAutoObfuscations";
    
    public const string NewAvailableVersion = "NewAvailableVersion";
    public const string NewVersionVisible = "NewVersionVisible";

    public const string PreviousInstallerPath = "PreviousInstallerPath";

    public const string PreviousVersion = "PreviousVersion";

    public const string LastUpdatedServerListTimestamp = "LastUpdatedServerListTimestamp";

    public const string IsFirstRun = "IsFirstRun";

    public const string FirebaseRequestNextTimestamp = "FirebaseRequestNextTimestamp";

    public const string FirebaseUpdateFrequencySeconds = "FirebaseUpdateFrequencySeconds";

    public const string Ipv6AdaptersRestored = "Ipv6AdaptersRestored";

    public const string DnsCache = "DnsCache";

    public const string OneBuildParamsVersion = "OneBuildParamsVersion";

    /// <summary>
    /// nameof yields the identifier as the string, so each of these values equals its constant's
    /// name; renaming such a constant also renames the stored key, and entries saved under the old
    /// name are no longer found by it.
    /// </summary>
    public const string IsFallbackRegionSet = nameof(IsFallbackRegionSet);
    public const string HardApiDomainSet = nameof(HardApiDomainSet);
    public const string HardGroupNumberSet = nameof(HardGroupNumberSet);

    public const string ServerUpdatedInBackground = nameof(ServerUpdatedInBackground);
    public const string NeedDisplayUpdateDialog = nameof(NeedDisplayUpdateDialog);
}
