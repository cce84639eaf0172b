/*
 * Shape for a parameter group, mapping each parameter key to its BaseParameter.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Infrastructure.Models.RemoteConfig
{
    public class BaseParameterGroup
    {
        [JsonPropertyName("parameters")]
        public Dictionary<string, BaseParameter> Parameters { get; set; }
    }
}
