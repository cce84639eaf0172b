/*
 * Page of servers read from JSON: a page count as a string and the servers keyed by string.
 */
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Models.Server;

public class ServerPagination : BaseServer
{
    [JsonPropertyName("pages")]
    public string Pages { get; set; } = string.Empty;

    [JsonPropertyName("items")]
    public Dictionary<string, Server> Items { get; set; } = new();
}
