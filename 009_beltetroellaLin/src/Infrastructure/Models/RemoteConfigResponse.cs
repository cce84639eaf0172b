/*
 * Top-level shape of a remote config reply: parameter groups keyed by name, a flat map of string
 * entries, and a state string; members absent from the JSON stay null.
 */
using beltetro.ellaLin.Infrastructure.Models.RemoteConfig;
using beltetro.ellaLin.Models.Server;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Infrastructure.Models
{
    public class RemoteConfigResponse
    {
        [JsonPropertyName("parameterGroups")]
        public Dictionary<string, BaseParameterGroup> ParameterGroups { get; set; }

        [JsonPropertyName("entries")]
        public Dictionary<string, string> Entries { get; set; }

        [JsonPropertyName("state")]
        public string State { get; set; }
    }
}
