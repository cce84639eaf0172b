/*
 * A group of remote config parameters keyed by name, null when the JSON omits them.
 */
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Infrastructure.Models.RemoteConfig;

public class BaseParameterGroup
{
    [JsonPropertyName("parameters")]
    public Dictionary<string, BaseParameter>? Parameters { get; set; }
}
