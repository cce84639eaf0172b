/*
 * Shape of one remote config parameter: a default value wrapped in an object that holds a string,
 * plus a value type string.
 */
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Infrastructure.Models.RemoteConfig;

public class BaseParameter
{
    [JsonPropertyName("defaultValue")]
    public DefaultValueBase? DefaultValue { get; set; }
    [JsonPropertyName("valueType")]
    public string? ValueType { get; set; }
    
    public class DefaultValueBase
    {
        [JsonPropertyName("value")]
        public string? Value { get; set; }
    }
}
