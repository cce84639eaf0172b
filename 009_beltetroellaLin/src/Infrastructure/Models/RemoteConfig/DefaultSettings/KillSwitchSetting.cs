/*
 * Holds the raw kill-switch string from JSON, along with the inherited update date.
 */
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Infrastructure.Models.RemoteConfig.DefaultSettings;

public record KillSwitchSetting : BaseValue
{
    [JsonPropertyName("kill-switch")]
    public string? Value { get; set; }
}
