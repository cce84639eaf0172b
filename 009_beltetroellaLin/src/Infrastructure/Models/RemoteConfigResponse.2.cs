/*
 * Top-level remote config reply: parameter groups keyed by string, flat string entries and a state
 * string, each of which is null when the JSON leaves it out.
 */
using System.Text.Json.Serialization;
using beltetro.ellaLin.Infrastructure.Models.RemoteConfig;

namespace beltetro.ellaLin.Infrastructure.Models;

public class RemoteConfigResponse
{
    [JsonPropertyName("parameterGroups")]
    public Dictionary<string, BaseParameterGroup>? ParameterGroups { get; set; }
    [JsonPropertyName("entries")]
    public Dictionary<string, string>? Entries { get; set; }
    [JsonPropertyName("state")]
    public string? State { get; set; }
}
