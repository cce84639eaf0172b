using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Infrastructure.Models.RemoteConfig.DefaultSettings;

public record ConnectionParamsSetting : BaseValue
{
    [JsonPropertyName("protocol-obfuscation")]
    public List<ProtocolObfuscationSetting>? Values { get; set; }
}
