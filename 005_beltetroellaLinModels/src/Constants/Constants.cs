using System.IO;
using System.Reflection;
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models.Constants;

/// <summary>
/// Paths, names and tables that the whole program shares.
/// </summary>
public static class Constants
{
   public static readonly Version AppVersion = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0, 0);

   public const string ApplicationExe = "beltetro.ellaLin.exe";
   public const string BackgroundServiceName = "beltetro.ellaLin.Service";

   public static readonly string AppDataFolder =
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "beltetro.ellaLin");

   /// <summary>
   /// Data of this version (configs, logs, remote config), so that versions do not share it.
   /// </summary>
   public static readonly string AppDataVersionFolder = Path.Combine(AppDataFolder, AppVersion.ToString());

   public static readonly string DataDbPath = Path.Combine(AppDataFolder, "data.db");
   public static readonly string DataDbConnectionString = $"Data Source={DataDbPath}";

   /// <summary>
   /// The JSON file in which older versions kept the requested servers.
   /// </summary>
   public static readonly string RequestedServersPath = Path.Combine(AppDataFolder, "requested_servers.json");

   public static readonly string OpenVpnFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OpenVPN");

   /// <summary>
   /// True on machines with little memory: animations then show one frame.
   /// </summary>
   public static bool DisplaySingleFrame { get; set; }

   public static readonly HashSet<string> SupportedRegions = ["global", "cn", "ru", "tm"];

   public static readonly Dictionary<string, string> DefaultSiteUrls = new()
   {
      { "global", "https://site.example" },
      { "cn", "https://site.example" },
      { "ru", "https://site.example" },
      { "tm", "https://site.example" }
   };

   /// <summary>
   /// The log files shown on the logs page, by key; the names are those the loggers write.
   /// </summary>
   public static readonly Dictionary<string, LogFileModel> LogFiles = new()
   {
      { "applogs", new LogFileModel { FileName = "beltetro.ellaLin.log", DisplayName = "Application" } },
      { "ovpnlogs", new LogFileModel { FileName = "OpenVPN.log", DisplayName = "OpenVPN" } },
      { "wglogs", new LogFileModel { FileName = "WireGuard.log", DisplayName = "WireGuard" } },
      { "xrayLogs", new LogFileModel { FileName = "Xray.log", DisplayName = "Xray" } }
   };

   /// <summary>
   /// The obfuscations each protocol supports, by the names the "Obfuscations" setting holds.
   /// </summary>
   public static readonly Dictionary<VpnProtocol, HashSet<string>> SupportedObfuscations = new()
   {
      { VpnProtocol.ovpn_udp, Names(VpnObfuscation.tls_crypt, VpnObfuscation.tls_crypt_v2, VpnObfuscation.xor_patch, VpnObfuscation.chameleon_2) },
      { VpnProtocol.ovpn_tcp, Names(VpnObfuscation.tls_crypt, VpnObfuscation.tls_crypt_v2, VpnObfuscation.pure_ws) },
      { VpnProtocol.wg, Names(VpnObfuscation.awg2, VpnObfuscation.awg2s4, VpnObfuscation.awg3) },
      { VpnProtocol.xray, Names(VpnObfuscation.vless, VpnObfuscation.reality) }
   };

   private static HashSet<string> Names(params VpnObfuscation[] obfuscations) =>
      obfuscations.Select(o => o.ToString()).ToHashSet();
}
