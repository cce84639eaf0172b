/*
 * Maps two top-level remote config keys, a site url and a domains entry, each onto a
 * BaseParameter.
 */
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Infrastructure.Models.RemoteConfig
{
    public record FirebaseParameters
    {
        // host url
        [JsonPropertyName("remote_siteURL")]
        public BaseParameter SiteUrl { get; set; }

        [JsonPropertyName("remote_config_windows_dom")]
        public BaseParameter Domains { get; set; }
    }
}
