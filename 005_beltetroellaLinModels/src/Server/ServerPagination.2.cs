/*
 * Maps a JSON page of servers: "pages" is kept as text defaulting to empty, and "items" maps keys
 * to Server objects, defaulting to an empty dictionary.
 */
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Models.Server;

public class ServerPagination : BaseServer
{
    [JsonPropertyName("pages")]
    public string Pages { get; set; } = string.Empty;

    [JsonPropertyName("items")]
    public Dictionary<string, Server> Items { get; set; } = [];
}
