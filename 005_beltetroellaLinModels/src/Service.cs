/*
 * JSON description of one connection service: address, port, subnet, string fields and optional
 * nested sections, plus an integer priority parsed from a string and cached.
 */
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Models;

public class Service
{
   [JsonPropertyName("service_id")]
   public int? ServiceId { get; set; }

   [JsonPropertyName("ip")]
   public string? Ip { get; set; }

   [JsonPropertyName("port")]
   public int? Port { get; set; }

   [JsonPropertyName("vpn_subnet")]
   public string? VpnSubnet { get; set; }

   [JsonPropertyName("tls-crypt")]
   public string? Tls { get; set; }
   
   [JsonPropertyName("tls-crypt-v2")]
   public string? TlsV2 { get; set; }
   
   [JsonPropertyName("wss")]
   public WssObfuscation? WssObfuscation { get; set; }
   
   [JsonPropertyName("obf")]
   public ServiceObfuscation? Obfuscation { get; set; }
   
   [JsonPropertyName("version")] public string? Version { get; set; }

   [JsonPropertyName("random_priority")] public string RandomPriority { get; set; } = string.Empty;
   public int PriorityNumber { get; private set; } = -1;
   /// <summary>
   /// Parses RandomPriority on first use and caches it, so "7" gives 7. Since -1 means "not
   /// parsed", a non-numeric string returns -1 and is re-parsed on every call. After a successful
   /// parse, later changes to RandomPriority are not read.
   /// </summary>
   public int GetRandomPriority()
   {
      if (PriorityNumber == -1)
         PriorityNumber = int.TryParse(RandomPriority, out int priority) ? priority : -1;
      return PriorityNumber;
   }
}
