/*
 * JSON section carrying a key string and an optional port.
 */
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Models;

public class ServiceObfuscation
{
   [JsonPropertyName("key")]
   public string? Key { get; set; }

   [JsonPropertyName("port")]
   public int? Port { get; set; }
}
