/*
 * Builds HTTP base addresses for VPN-side endpoints from the bypass provider or the current
 * server's "httpd" service, falling back to a fixed address when those are blank.
 */
using beltetro.ellaLin.Core.Providers;

namespace beltetro.ellaLin.Core.Services;

internal static class VpnApiEndpointResolver
{
    public static Uri? GetVpnCpUri()
    {
        Uri? uri = null;
        var vpnCp = ProviderLocator.VpnBypassProvider.VpnCp;
        if (string.IsNullOrWhiteSpace(vpnCp)) vpnCp = "10.117.0.1";
        if (Uri.TryCreate($"http://{vpnCp}/", UriKind.Absolute, out var parsed))
        {
            uri = parsed;
        }

        return uri;
    }
    
    public static string GetCurrentServerApiBaseUrl()
    {
        // A missing server, service map, "httpd" entry or blank Ip all fall through to the fixed
        // address.
        if (ServiceLocator.VpnService.CurrentServer?.Services?.TryGetValue("httpd", out var httpd) == true &&
            !string.IsNullOrWhiteSpace(httpd?.Ip))
        {
            return $"http://{httpd!.Ip}/";
        }

        return "http://10.117.0.1/";
    }
}
