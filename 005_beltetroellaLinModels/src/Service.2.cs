using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Models;

public class Service
{
    [JsonPropertyName("service_id")]
    public int? ServiceId { get; set; }

    [JsonPropertyName("ip")]
    public string Ip { get; set; }

    [JsonPropertyName("port")]
    public int? Port { get; set; }

    [JsonPropertyName("vpn_subnet")]
    public string VpnSubnet { get; set; }

    [JsonPropertyName("tls-crypt")]
    public string Tls { get; set; }

    [JsonPropertyName("tls-crypt-v2")]
    public string TlsV2 { get; set; }

    [JsonPropertyName("wss")]
    public WssObfuscation WssObfuscation { get; set; }

    [JsonPropertyName("obf")]
    public ServiceObfuscation Obfuscation { get; set; }

    [JsonPropertyName("version")]
    public string Version { get; set; }

    [JsonPropertyName("random_priority")]
    public string RandomPriority { get; set; } = string.Empty;

    public int PriorityNumber { get; private set; } = -1;
    /// <summary>
    /// Parses RandomPriority on first use and caches the result in PriorityNumber, so "3" returns
    /// 3. A missing or non-numeric value gives -1, which is also the not-yet-parsed marker, so each
    /// later call tries the parse again.
    /// </summary>
    public int GetRandomPriority()
    {
        if (PriorityNumber == -1)
        {
            PriorityNumber = int.TryParse(RandomPriority, out int i) ? i : -1;
        }

        return PriorityNumber;
    }
}

public class ServiceObfuscation
{
    [JsonPropertyName("key")]
    public string Key { get; set; }

    [JsonPropertyName("port")]
    public int? Port { get; set; }
}
