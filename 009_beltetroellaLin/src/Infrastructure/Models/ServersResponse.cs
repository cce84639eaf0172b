/*
 * Reply shape for a server list: a page count kept as a string and servers keyed by a string id.
 */
using beltetro.ellaLin.Models.Server;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Infrastructure.Models
{
    public class ServersResponse
    {
        [JsonPropertyName("pages")]
        public string Pages { get; set; }

        [JsonPropertyName("items")]
        public Dictionary<string, Server> Items { get; set; }

    }
}
