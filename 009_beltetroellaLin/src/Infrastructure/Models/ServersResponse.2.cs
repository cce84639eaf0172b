/*
 * Server list reply: a pages value kept as a string and Server items keyed by string, both
 * nullable.
 */
using System.Text.Json.Serialization;
using beltetro.ellaLin.Models.Server;

namespace beltetro.ellaLin.Infrastructure.Models;

public class ServersResponse
{
    [JsonPropertyName("pages")]
    public string? Pages { get; set; }
    [JsonPropertyName("items")] 
    public Dictionary<string, Server>? Items { get; set; }
}
