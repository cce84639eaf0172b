/*
 * Record holding a version range and a changelog dictionary, bound to camelCase JSON names through
 * System.Text.Json attributes.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Infrastructure.Models.RemoteConfig.DefaultSettings;

public record UpdateSetting
{
    [JsonPropertyName("startVersion")]
    public string StartVersion { get; set; }
    [JsonPropertyName("finishVersion")]
    public string FinishVersion { get; set; }
    [JsonPropertyName("changeLog")]
    public Dictionary<string, string> ChangeLog { get; set; }
}
