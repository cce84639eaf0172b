/*
 * Base record giving derived settings an updateDate in Unix seconds, which may arrive as either a
 * JSON string or a number.
 */
using System.Text.Json.Serialization;
using beltetro.ellaLin.Infrastructure.Utils.Json;

namespace beltetro.ellaLin.Infrastructure.Models.RemoteConfig.DefaultSettings;

public record BaseValue
{
    [JsonPropertyName("updateDate")]
    [JsonConverter(typeof(LongFromStringConverter))]
    public long? UnixSeconds { get; set; }
}
