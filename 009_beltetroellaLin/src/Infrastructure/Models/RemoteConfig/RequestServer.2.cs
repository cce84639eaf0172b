/*
 * One server entry from JSON: a code plus English and Russian names, each of which is null when
 * absent.
 */
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Infrastructure.Models.RemoteConfig;

public record RequestServer
{
    [JsonPropertyName("code")] public string? Code { get; set; }
    [JsonPropertyName("name_en")] public string? NameEn { get; set; }
    [JsonPropertyName("name_ru")] public string? NameRu { get; set; }
}
