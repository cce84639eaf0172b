/*
 * JSON section with a self-signed flag, addr, host, sni, url and port. String keys default to
 * empty, so absent keys read as empty rather than null, while an absent port stays null.
 */
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Models;

public class WssObfuscation
{
   [JsonPropertyName("self-signed")]
   public bool SelfSigned { get; set; }
   
   [JsonPropertyName("addr")]
   public string Address { get; set; } = string.Empty;
   
   [JsonPropertyName("host")]
   public string Host { get; set; } = string.Empty;
   
   [JsonPropertyName("sni")]
   public string Sni { get; set; } = string.Empty;
   
   [JsonPropertyName("url")]
   public string Url { get; set; } = string.Empty;

   [JsonPropertyName("port")]
   public int? Port { get; set; }
}
