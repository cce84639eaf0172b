/*
 * Pairs a list of UpdateSetting entries from the update field with an optional link string.
 */
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Infrastructure.Models.RemoteConfig.DefaultSettings;

public record UpdateSettingsObj
{
    [JsonPropertyName("update")]
    public List<UpdateSetting>? Values { get; set; }
    
    [JsonPropertyName("link")] 
    public string? Link { get; set; }
}
