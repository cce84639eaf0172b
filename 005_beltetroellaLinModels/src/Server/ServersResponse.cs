/*
 * Top-level JSON response holding a vpncp string, servers keyed by string, and a list of routes.
 */
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Models.Server;

public class ServersResponse
{
    [JsonPropertyName("vpncp")]
    public string Vpncp { get; set; }

    [JsonPropertyName("items")]
    public Dictionary<string, Server> Items { get; set; } = new();

    [JsonPropertyName("routes")]
    public List<string> Routes { get; set; } = new();
}
