using System.Collections.Generic;
using System.Windows;

namespace beltetro.ellaLin.Helpers;

/// <summary>
/// Маппинг endpoint из ApiException.Endpoint (полный URL или относительный путь) в человеко-понятное
/// имя. Имена берутся из ресурсов приложения (ApiEndpoint*FriendlyString).
/// </summary>
public static class ApiEndpointFriendlyNames
{
    // Путь URL → ключ ресурса с человеко-понятным именем.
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
            ["/api.php"] = "ApiEndpointAuthorizeFriendlyString",
        };

    public static string GetFriendlyName(string endpoint)
    {
        var path = ApiErrorTitleFormatter.ExtractPath(endpoint);
        if (string.IsNullOrEmpty(path))
        {
            return string.Empty;
        }

        // The lookup ignores case. A key with no resource, or a blank resource value, falls
        // through to the raw path, and so does a missing Application.
        if (PathToResourceKey.TryGetValue(path, out var resourceKey) &&
            Application.Current?.TryFindResource(resourceKey)?.ToString() is { } name &&
            !string.IsNullOrWhiteSpace(name))
        {
            return name;
        }

        // With no application resources, as in tests, every endpoint comes back as its path.
        return path; // неизвестный endpoint — показываем сырой путь
    }
}

/// <summary>
/// Формирует заголовок ошибочного окна, дописывая URL endpoint, который вернул ошибку.
/// </summary>
public static class ApiErrorTitleFormatter
{
    /// <summary>
    /// Returns an empty string for null or empty input, so callers only need an emptiness check.
    /// </summary>
    public static string ExtractPath(string endpoint)
    {
        if (string.IsNullOrEmpty(endpoint))
        {
            return string.Empty;
        }

        // Полные URL — берём только путь.
        if (Uri.TryCreate(endpoint, UriKind.Absolute, out var uri))
        {
            return uri.AbsolutePath;
        }

        // A relative input is cut at the first '?' or '#', so "/api.php#x" gives "/api.php".
        // Without either mark it is returned unchanged.
        var cut = endpoint.IndexOfAny(['?', '#']);
        return cut < 0 ? endpoint : endpoint[..cut];
    }

    /// <summary>Возвращает «&lt;title&gt; (&lt;endpoint&gt;)». Если endpoint пуст — исходный title.</summary>
    public static string WithEndpoint(string title, string endpoint)
    {
        var path = ExtractPath(endpoint);
        if (string.IsNullOrEmpty(path))
        {
            // A null title becomes empty so the result is never null.
            return title ?? string.Empty;
        }

        if (string.IsNullOrWhiteSpace(title))
        {
            // A blank title is replaced by the path alone, not wrapped in parentheses.
            return path;
        }

        // Не дописываем, если в title уже есть « (».
        return title.Contains(" (") ? title : $"{title} ({path})";
    }
}
