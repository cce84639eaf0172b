/*
 * Compile-time defaults for protocol, kill switch, encryption, autoconnect, proxy, DNS, language,
 * padding, update interval, startup behaviour and group number, plus per-region configuration
 * domains.
 */
using System.Collections.Generic;
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Infrastructure.Helpers;

public static class HardSettings
{
    /// <summary>
    /// Constants are copied into calling code at compile time, so changing one requires recompiling
    /// every assembly that uses it.
    /// </summary>
    public const string SiteUrl = "https://site.example";

    public const VpnProtocol DefaultProtocol = VpnProtocol.Xray;
    public const KillSwitchMode DefaultKillSwitch = KillSwitchMode.Off;
    public const Encryption DefaultEncryption = Encryption.Aes_256_Cbc;
    public const AutoconnectMode DefaultAutoconnectMode = AutoconnectMode.Nearest;
    public const ProxyType DefaultProxyType = ProxyType.Socks5;

    public const string DefaultDNS = "1.1.1.1";
    public const string DefaultLang = "en";

    public const bool ProxyEnabled = false;
    public const bool OvpnProxyEnabled = false;
    public const bool ProxyAuth = false;
    public const string ProxyHost = "";
    /// <summary>
    /// Used with an empty host and proxy switched off by default.
    /// </summary>
    public const ushort ProxyPort = 1080;

    public const short DefaultMaxPadding = 32;
    public const int ServersUpdateInterval = 30;

    public const bool SystemLaunch = false;
    public const bool MinimizeOnConnect = false;

    public const int DefaultGroupNumber = 25;

    /// <summary>
    /// Keys are region codes, and all four currently point to the same URL. Readonly only fixes the
    /// reference, so entries can still be added or changed at run time.
    /// </summary>
    public static readonly Dictionary<string, string> DefaultDomains = new()
    {
        { "global", "https://default.config.example" },
        { "cn", "https://default.config.example" },
        { "ru", "https://default.config.example" },
        { "tm", "https://default.config.example" }
    };
}
