/*
 * Keeps outbound entries as raw JSON elements rather than typed objects; ServerId stays -1 until
 * assigned.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Models;

public class XrayConfig
{
   [JsonPropertyName("version")] public string? Version { get; set; }
   [JsonPropertyName("outbounds")] public List<JsonElement>? Outbounds { get; set; }
   public int ServerId { get; set; } = -1;
}

public class XrayParameters;
