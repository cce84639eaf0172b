/*
 * JSON record holding an update url and a version string that defaults to empty, not null.
 */
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Infrastructure.Models.RemoteConfig.DefaultSettings
{
    public record AutoUpdateSetting
    {
        [JsonPropertyName("url")]
        public string Url { get; set; }

        [JsonPropertyName("newVersion")]
        public string NewVersion { get; set; } = string.Empty;
    }
}
