/*
 * Maps the servers JSON response: the "vpncp" string, "items" keyed Server objects, and "routes"
 * strings; both collections default to empty when missing.
 */
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Models.Server;

public class ServersResponse
{
    [JsonPropertyName("vpncp")]
    public string Vpncp { get; set; }

    [JsonPropertyName("items")]
    public Dictionary<string, Server> Items { get; set; } = [];

    [JsonPropertyName("routes")]
    public List<string> Routes { get; set; } = [];
}
