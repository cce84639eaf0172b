using System.Text.Json.Serialization;
using beltetro.ellaLin.Infrastructure.Extensions;
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Infrastructure.Models.RemoteConfig.DefaultSettings;

public record ProtocolObfuscationSetting
{
    [JsonPropertyName("protocol")]
    public string? Protocol { get; set; }
    [JsonPropertyName("obfuscation")]
    public List<string>? Obfuscation { get; set; }

    /// <summary>
    /// The app version an entry of the one-build parameters is meant for.
    /// </summary>
    [JsonPropertyName("version")]
    public string? Version { get; set; }

    /// <summary>
    /// Only a successful IsValid call sets the Parsed properties, so read them after that call
    /// returns true.
    /// </summary>
    [JsonIgnore] public VpnProtocol ParsedProtocol { get; private set; }
    [JsonIgnore] public List<VpnObfuscation>? ParsedObfuscations { get; private set; }

    public bool IsValid()
    {
        if (!Enum.TryParse(Protocol, ignoreCase: true, out VpnProtocol protocolValue))
            return false;

        if (protocolValue == VpnProtocol.Default)
        {
            ParsedProtocol = protocolValue;
            return true;
        }

        if (Obfuscation is null || !Obfuscation.Any())
            return false;

        var obfuscationValues = new List<VpnObfuscation>();
        // Hyphens become underscores, so "a-b" parses as a member named a_b, and the parse ignores
        // case.
        var cleanedStrings = Obfuscation!.Select(obf => obf.Replace('-', '_'));

        foreach (var str in cleanedStrings)
        {
            // One unknown name rejects the whole entry and nothing is stored.
            if (Enum.TryParse(str, ignoreCase: true, out VpnObfuscation obfValue))
                obfuscationValues.Add(obfValue);
            else
                return false;
        }

        if (obfuscationValues.Any(o => !protocolValue.SupportsObfuscation(o)))
            return false;

        ParsedProtocol = protocolValue;
        ParsedObfuscations = obfuscationValues;

        return true;
    }
}
