/*
 * Maps the remote_siteURL and remote_config_windows_dom keys onto BaseParameter entries, and
 * either one stays null when missing.
 */
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Infrastructure.Models.RemoteConfig;

public record FirebaseParameters
{
    [JsonPropertyName("remote_siteURL")] public BaseParameter? SiteUrl { get; set; }
    [JsonPropertyName("remote_config_windows_dom")] public BaseParameter? Domains { get; set; }
}
