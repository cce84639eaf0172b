using System.Text.Json;
using System.Text.RegularExpressions;

namespace beltetro.ellaLin.Helpers;

/// <summary>
/// Resolves and normalises API domains supplied by the remote server.
///
/// Historically these were string-concatenated directly (<c>"&lt;domain&gt;/api.php"</c>,
/// <c>$"{domain}/api/..."</c>), so a domain arriving without an <c>https://</c> scheme produced a
/// relative <c>Uri</c>, which immediately threw at every call site — knocking the server available
/// in the UI. Normalising in one place keeps that invariant from leaking into every call site again
/// and gives a single, testable definition of "a domain the rest of the app can rely on".
/// </summary>
public static class RemoteDomainResolver
{
    private static readonly Regex SchemePrefix = new(@"^[a-z][a-z0-9+.\-]*://", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Pulls one group's domain out of the handshake payload's JSON-encoded <c>domains</c> field
    /// (e.g. <c>"{\"group1\":\"https://a.example\",...}"</c>). An older or misconfigured server could
    /// send the field as a bare, non-JSON domain string instead — that's treated as legacy data and
    /// passed through <see cref="NormalizeDomain"/> unchanged.
    /// </summary>
    public static string ExtractDomainForGroup(string? domainsString, int groupNumber)
    {
        if (string.IsNullOrWhiteSpace(domainsString))
            return string.Empty;

        Dictionary<string, string>? domains;
        try
        {
            // Any JsonException takes the legacy path, including an object whose values aren't
            // strings. A JSON "null" yields a null dictionary and so an empty result.
            domains = JsonSerializer.Deserialize<Dictionary<string, string>>(domainsString);
        }
        catch (JsonException)
        {
            return NormalizeDomain(domainsString); // not JSON — legacy bare-domain payload
        }

        return NormalizeDomain(
            domains?.Where(kv => kv.Key == $"group{groupNumber}").Select(kv => kv.Value).FirstOrDefault());
    }

    /// <summary>
    /// Returns a scheme-qualified root without a trailing slash, query or fragment, suitable for appending an
    /// endpoint path such as <c>/api/serverlist.php</c>, or <see cref="string.Empty"/> when the input
    /// can't be turned into a safe URL.
    /// </summary>
    public static string NormalizeDomain(string? domain)
    {
        if (string.IsNullOrWhiteSpace(domain))
            return string.Empty;

        var candidate = domain.Trim();
        if (!SchemePrefix.IsMatch(candidate))
            candidate = "https://" + candidate.TrimStart('/'); // assume HTTPS for a bare host (API auth is still signature-verified server-side)

        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri))
            return string.Empty;

        // After the prefixing above, only http and https can pass.
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            return string.Empty;

        if (uri.UserInfo.Length > 0) // embedded credentials have no place in an API domain, and risk leaking in logs/redirects
            return string.Empty;

        if (!IsValidHost(uri))
            return string.Empty;

        // Keep scheme + host (+ port) + path. Drop any query/fragment the remote payload might have carried.
        return uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
    }

    /// <summary>
    /// Rejects anything that isn't a plausible API host. <c>Uri.Host</c> only checks that a host exists,
    /// not that it looks like a real one, so "https://intranet" alone would otherwise count as usable.
    /// Loopback is the one exception: it has no dot and is a real (if local-only) API root.
    /// </summary>
    private static bool IsValidHost(Uri uri) => uri.HostNameType switch
    {
        UriHostNameType.Dns => uri.IsLoopback || uri.Host.Contains('.'), // "localhost" → loopback; "intranet" → no TLD
        UriHostNameType.IPv4 or UriHostNameType.IPv6 => true,            // IP literal (e.g. https://203.0.113.40)
        _ => false
    };

    /// <summary>Joins an already-normalised domain and an endpoint path with exactly one separator.</summary>
    public static string JoinUrl(string domain, string path)
    {
        var normalised = NormalizeDomain(domain);
        // If normalising rejects the domain, the raw trimmed text is joined anyway, so "" and
        // "api.php" give "/api.php".
        if (normalised.Length == 0)
            normalised = (domain ?? string.Empty).Trim().TrimEnd('/');

        return normalised + "/" + (path ?? string.Empty).TrimStart('/');
    }
}
