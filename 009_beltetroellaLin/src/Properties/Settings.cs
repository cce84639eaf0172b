using System.Configuration;

namespace beltetro.ellaLin.Properties;

/// <summary>
/// The program's per-user settings (user.config, section beltetro.ellaLin.Properties.Settings): one
/// property for each key that the code reads or writes, by name or through the indexer, with the
/// default its readers assume.
/// </summary>
public sealed class Settings : ApplicationSettingsBase
{
    public static Settings Default { get; } = (Settings)Synchronized(new Settings());

    [UserScopedSetting, DefaultSettingValue("")]
    public string Region { get => (string)this[nameof(Region)]; set => this[nameof(Region)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string ApiDomain { get => (string)this[nameof(ApiDomain)]; set => this[nameof(ApiDomain)] = value; }

    [UserScopedSetting, DefaultSettingValue("-1")]
    public int GroupNumber { get => (int)this[nameof(GroupNumber)]; set => this[nameof(GroupNumber)] = value; }

    [UserScopedSetting, DefaultSettingValue("2")]
    public byte Protocol { get => (byte)this[nameof(Protocol)]; set => this[nameof(Protocol)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string SelectedCode { get => (string)this[nameof(SelectedCode)]; set => this[nameof(SelectedCode)] = value; }

    [UserScopedSetting, DefaultSettingValue("0")]
    public ulong SelectedCodeExpires { get => (ulong)this[nameof(SelectedCodeExpires)]; set => this[nameof(SelectedCodeExpires)] = value; }

    [UserScopedSetting, DefaultSettingValue("0")]
    public long SelectedCodeActivatedTimestamp { get => (long)this[nameof(SelectedCodeActivatedTimestamp)]; set => this[nameof(SelectedCodeActivatedTimestamp)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string CurrentLanguage { get => (string)this[nameof(CurrentLanguage)]; set => this[nameof(CurrentLanguage)] = value; }

    [UserScopedSetting, DefaultSettingValue("True")]
    public bool DeveloperModeLock { get => (bool)this[nameof(DeveloperModeLock)]; set => this[nameof(DeveloperModeLock)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string DeveloperModeDomain { get => (string)this[nameof(DeveloperModeDomain)]; set => this[nameof(DeveloperModeDomain)] = value; }

    [UserScopedSetting, DefaultSettingValue("-1")]
    public short DeveloperModeMaxPadding { get => (short)this[nameof(DeveloperModeMaxPadding)]; set => this[nameof(DeveloperModeMaxPadding)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string UserEmail { get => (string)this[nameof(UserEmail)]; set => this[nameof(UserEmail)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string AuthToken { get => (string)this[nameof(AuthToken)]; set => this[nameof(AuthToken)] = value; }

    [UserScopedSetting, DefaultSettingValue("0")]
    public byte ProxyType { get => (byte)this[nameof(ProxyType)]; set => this[nameof(ProxyType)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool ProxyEnabled { get => (bool)this[nameof(ProxyEnabled)]; set => this[nameof(ProxyEnabled)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool ProxyForOVpnEnabled { get => (bool)this[nameof(ProxyForOVpnEnabled)]; set => this[nameof(ProxyForOVpnEnabled)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string ProxyHost { get => (string)this[nameof(ProxyHost)]; set => this[nameof(ProxyHost)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string ProxyPort { get => (string)this[nameof(ProxyPort)]; set => this[nameof(ProxyPort)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool ProxyAuthenticationEnabled { get => (bool)this[nameof(ProxyAuthenticationEnabled)]; set => this[nameof(ProxyAuthenticationEnabled)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string ProxyAuthenticationUsername { get => (string)this[nameof(ProxyAuthenticationUsername)]; set => this[nameof(ProxyAuthenticationUsername)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string ProxyAuthenticationPassword { get => (string)this[nameof(ProxyAuthenticationPassword)]; set => this[nameof(ProxyAuthenticationPassword)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool IsProxyValid { get => (bool)this[nameof(IsProxyValid)]; set => this[nameof(IsProxyValid)] = value; }

    [UserScopedSetting, DefaultSettingValue("0")]
    public byte Autoconnect { get => (byte)this[nameof(Autoconnect)]; set => this[nameof(Autoconnect)] = value; }

    [UserScopedSetting, DefaultSettingValue("-1")]
    public int AutomationSelectedServerId { get => (int)this[nameof(AutomationSelectedServerId)]; set => this[nameof(AutomationSelectedServerId)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool MinimizeOnConnect { get => (bool)this[nameof(MinimizeOnConnect)]; set => this[nameof(MinimizeOnConnect)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool SystemLaunch { get => (bool)this[nameof(SystemLaunch)]; set => this[nameof(SystemLaunch)] = value; }

    [UserScopedSetting, DefaultSettingValue("2")]
    public int CurrentTheme { get => (int)this[nameof(CurrentTheme)]; set => this[nameof(CurrentTheme)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string L2TpPptpPassword { get => (string)this[nameof(L2TpPptpPassword)]; set => this[nameof(L2TpPptpPassword)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string WebsiteDomain { get => (string)this[nameof(WebsiteDomain)]; set => this[nameof(WebsiteDomain)] = value; }

    [UserScopedSetting, DefaultSettingValue("-1")]
    public int SelectedServerId { get => (int)this[nameof(SelectedServerId)]; set => this[nameof(SelectedServerId)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string SelectedServerName { get => (string)this[nameof(SelectedServerName)]; set => this[nameof(SelectedServerName)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string SelectedServerCountryCode { get => (string)this[nameof(SelectedServerCountryCode)]; set => this[nameof(SelectedServerCountryCode)] = value; }

    [UserScopedSetting, DefaultSettingValue("True")]
    public bool IsSelectedServerOptimal { get => (bool)this[nameof(IsSelectedServerOptimal)]; set => this[nameof(IsSelectedServerOptimal)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool IsServerListFullyLoaded { get => (bool)this[nameof(IsServerListFullyLoaded)]; set => this[nameof(IsServerListFullyLoaded)] = value; }

    [UserScopedSetting, DefaultSettingValue("-1")]
    public int LastConnectedServerId { get => (int)this[nameof(LastConnectedServerId)]; set => this[nameof(LastConnectedServerId)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string OpenVpnConfigFileNamesJson { get => (string)this[nameof(OpenVpnConfigFileNamesJson)]; set => this[nameof(OpenVpnConfigFileNamesJson)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string Obfuscations { get => (string)this[nameof(Obfuscations)]; set => this[nameof(Obfuscations)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool IsOnBoardingShown { get => (bool)this[nameof(IsOnBoardingShown)]; set => this[nameof(IsOnBoardingShown)] = value; }

    [UserScopedSetting, DefaultSettingValue("0")]
    public long NextUpdateServerListTimeStamp { get => (long)this[nameof(NextUpdateServerListTimeStamp)]; set => this[nameof(NextUpdateServerListTimeStamp)] = value; }

    [UserScopedSetting, DefaultSettingValue("0")]
    public long LastUpdatedServerListTimestamp { get => (long)this[nameof(LastUpdatedServerListTimestamp)]; set => this[nameof(LastUpdatedServerListTimestamp)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool ServerUpdatedInBackground { get => (bool)this[nameof(ServerUpdatedInBackground)]; set => this[nameof(ServerUpdatedInBackground)] = value; }

    [UserScopedSetting, DefaultSettingValue("0")]
    public byte KillSwitch { get => (byte)this[nameof(KillSwitch)]; set => this[nameof(KillSwitch)] = value; }

    [UserScopedSetting, DefaultSettingValue("0")]
    public ulong KillSwitchTime { get => (ulong)this[nameof(KillSwitchTime)]; set => this[nameof(KillSwitchTime)] = value; }

    [UserScopedSetting, DefaultSettingValue("0")]
    public byte Encryption { get => (byte)this[nameof(Encryption)]; set => this[nameof(Encryption)] = value; }

    [UserScopedSetting, DefaultSettingValue("1.1.1.1")]
    public string DnsServer { get => (string)this[nameof(DnsServer)]; set => this[nameof(DnsServer)] = value; }

    [UserScopedSetting, DefaultSettingValue("32")]
    public short MaxPadding { get => (short)this[nameof(MaxPadding)]; set => this[nameof(MaxPadding)] = value; }

    [UserScopedSetting, DefaultSettingValue("0")]
    public ulong VpnSettingsTime { get => (ulong)this[nameof(VpnSettingsTime)]; set => this[nameof(VpnSettingsTime)] = value; }

    [UserScopedSetting, DefaultSettingValue("True")]
    public bool NeedShowScaleAttentionDialog { get => (bool)this[nameof(NeedShowScaleAttentionDialog)]; set => this[nameof(NeedShowScaleAttentionDialog)] = value; }

    [UserScopedSetting, DefaultSettingValue("0")]
    public long NextTimeToDeleteLogs { get => (long)this[nameof(NextTimeToDeleteLogs)]; set => this[nameof(NextTimeToDeleteLogs)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool AutoUpdate { get => (bool)this[nameof(AutoUpdate)]; set => this[nameof(AutoUpdate)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string UpdateEndpoint { get => (string)this[nameof(UpdateEndpoint)]; set => this[nameof(UpdateEndpoint)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string NewAvailableVersion { get => (string)this[nameof(NewAvailableVersion)]; set => this[nameof(NewAvailableVersion)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool NewVersionVisible { get => (bool)this[nameof(NewVersionVisible)]; set => this[nameof(NewVersionVisible)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool NeedDisplayUpdateDialog { get => (bool)this[nameof(NeedDisplayUpdateDialog)]; set => this[nameof(NeedDisplayUpdateDialog)] = value; }


    [UserScopedSetting, DefaultSettingValue("")]
    public string SplitTunnelIpAddressesJson { get => (string)this[nameof(SplitTunnelIpAddressesJson)]; set => this[nameof(SplitTunnelIpAddressesJson)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool SplitTunnelIpIncludeMode { get => (bool)this[nameof(SplitTunnelIpIncludeMode)]; set => this[nameof(SplitTunnelIpIncludeMode)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string SplitTunnelAppPathsJson { get => (string)this[nameof(SplitTunnelAppPathsJson)]; set => this[nameof(SplitTunnelAppPathsJson)] = value; }

    [UserScopedSetting, DefaultSettingValue("True")]
    public bool SplitTunnelAppExcludeMode { get => (bool)this[nameof(SplitTunnelAppExcludeMode)]; set => this[nameof(SplitTunnelAppExcludeMode)] = value; }

    [UserScopedSetting, DefaultSettingValue("True")]
    public bool LocalNetworkEnabled { get => (bool)this[nameof(LocalNetworkEnabled)]; set => this[nameof(LocalNetworkEnabled)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string FirebaseAppInstanceId { get => (string)this[nameof(FirebaseAppInstanceId)]; set => this[nameof(FirebaseAppInstanceId)] = value; }

    [UserScopedSetting, DefaultSettingValue("0")]
    public long FirebaseRequestNextTimestamp { get => (long)this[nameof(FirebaseRequestNextTimestamp)]; set => this[nameof(FirebaseRequestNextTimestamp)] = value; }

    [UserScopedSetting, DefaultSettingValue("3600")]
    public int FirebaseUpdateFrequencySeconds { get => (int)this[nameof(FirebaseUpdateFrequencySeconds)]; set => this[nameof(FirebaseUpdateFrequencySeconds)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string OneBuildParamsVersion { get => (string)this[nameof(OneBuildParamsVersion)]; set => this[nameof(OneBuildParamsVersion)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string AutoConnectPriority { get => (string)this[nameof(AutoConnectPriority)]; set => this[nameof(AutoConnectPriority)] = value; }

    [UserScopedSetting, DefaultSettingValue("0")]
    public long AutoConnectPriorityTime { get => (long)this[nameof(AutoConnectPriorityTime)]; set => this[nameof(AutoConnectPriorityTime)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string LastSuccessfulAutoProtocol { get => (string)this[nameof(LastSuccessfulAutoProtocol)]; set => this[nameof(LastSuccessfulAutoProtocol)] = value; }

    [UserScopedSetting, DefaultSettingValue("")]
    public string LastSuccessfulAutoObfuscations { get => (string)this[nameof(LastSuccessfulAutoObfuscations)]; set => this[nameof(LastSuccessfulAutoObfuscations)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool IsFirstRun { get => (bool)this[nameof(IsFirstRun)]; set => this[nameof(IsFirstRun)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool IsFallbackRegionSet { get => (bool)this[nameof(IsFallbackRegionSet)]; set => this[nameof(IsFallbackRegionSet)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool HardApiDomainSet { get => (bool)this[nameof(HardApiDomainSet)]; set => this[nameof(HardApiDomainSet)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool HardGroupNumberSet { get => (bool)this[nameof(HardGroupNumberSet)]; set => this[nameof(HardGroupNumberSet)] = value; }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool LegacyQtCodeImported { get => (bool)this[nameof(LegacyQtCodeImported)]; set => this[nameof(LegacyQtCodeImported)] = value; }

    [UserScopedSetting, DefaultSettingValue("0")]
    public ushort TcpPort { get => (ushort)this[nameof(TcpPort)]; set => this[nameof(TcpPort)] = value; }
}
