/*
 * Turns an API endpoint, given as a full URL or a bare path, into a name to show in the UI.
 * ApiErrorTitleFormatter.ExtractPath reduces the input to its path, and a fixed table maps that
 * path to a resource key. The key is then looked up in the running WPF application's resources.
 * When any step yields nothing usable, the caller gets the path itself.
 */
using System.Collections.Generic;
using System.Windows;

namespace beltetro.ellaLin.Helpers;

public static class ApiEndpointFriendlyNames
{
    /// <summary>
    /// Keys are bare paths matched case-insensitively, so "/API/Tariffs.php" finds the tariffs
    /// entry; the values are resource keys, not display text.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> PathToResourceKey =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["/api/serverlist.php"] = "ApiEndpointServerListFriendlyString",
            ["/api/server_status.php"] = "ApiEndpointServerStatusFriendlyString",
            ["/api/vpn_get_config.php"] = "ApiEndpointOpenVpnConfigFriendlyString",
            ["/api/vpn_get_config_wg.php"] = "ApiEndpointWireGuardConfigFriendlyString",
            ["/api/vpn_get_config_xray.php"] = "ApiEndpointXRayConfigFriendlyString",
            ["/api/vpn_check_code.php"] = "ApiEndpointCheckCodeFriendlyString",
            ["/api/new_key.php"] = "ApiEndpointNewKeyFriendlyString",
            ["/api/get_codes.php"] = "ApiEndpointGetCodesFriendlyString",
            ["/api/confirmation.php"] = "ApiEndpointEmailConfirmationFriendlyString",
            ["/api/tariffs.php"] = "ApiEndpointTariffsFriendlyString",
            ["/api/pptp.php"] = "ApiEndpointL2tpPptpPasswordFriendlyString",
            ["/api/setpass.php"] = "ApiEndpointChangePasswordFriendlyString",
            ["/api/geoip.php"] = "ApiEndpointGeoIpFriendlyString",
            ["/api.php"] = "ApiEndpointAuthorizeFriendlyString"
        };

    public static string GetFriendlyName(string endpoint)
    {
        var path = ApiErrorTitleFormatter.ExtractPath(endpoint);
        if (string.IsNullOrEmpty(path))
            return string.Empty;

        // An endpoint missing from the table is shown as its path.
        if (!PathToResourceKey.TryGetValue(path, out var resourceKey))
            return path;

        // Application.Current is null outside a running app, and the resource can be missing or
        // blank; each of these cases falls through to the path.
        if (Application.Current?.TryFindResource(resourceKey)?.ToString() is { } localised && !string.IsNullOrWhiteSpace(localised))
            return localised;

        return path;
    }
}
