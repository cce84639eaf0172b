/*
 * Holds an update URL and a new version string read from JSON.
 */
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Infrastructure.Models.RemoteConfig.DefaultSettings;

public record AutoUpdateSetting
{
    [JsonPropertyName("url")]
    public string Url { get; set; }
    [JsonPropertyName("newVersion")]
    public string NewVersion { get; set; }

    /// <summary>
    /// Both strings start empty, so a field missing from the JSON leaves an empty string rather
    /// than null.
    /// </summary>
    public AutoUpdateSetting()
    {
        Url = string.Empty;
        NewVersion = string.Empty;
    }
}
