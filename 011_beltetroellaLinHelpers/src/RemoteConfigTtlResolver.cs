using System.Globalization;

namespace beltetro.ellaLin.Helpers;

/// <summary>
/// Decides how often an API server is allowed to hand back a fresh remote-domain list.
/// Replaces the old behaviour of fetching a brand-new config on every
/// app start.
/// </summary>
public static class RemoteConfigTtlResolver
{
    /// <summary>
    /// Per-API-domain INI key for the frequency hint, e.g. <c>config_frequency_windows_host.example.com</c>.
    /// Kept as a pattern rather than a single global key because the hint legitimately varies per
    /// remote-config source (system/local/cached domain set).
    /// </summary>
    public const string UpdateFrequencyKeyPattern = "config_frequency_windows_{0}";

    /// <summary>Fallback when the server omits or mangles the frequency hint.</summary>
    public const int DefaultUpdateFrequencySeconds = 3600;

    /// <summary>
    /// Parses the raw string value stored in AppSettings.ini under <see cref="UpdateFrequencyKeyPattern"/>.
    /// Non-positive or unparseable values fall back to <see cref="DefaultUpdateFrequencySeconds"/> rather
    /// than zero, which would otherwise mean "re-fetch immediately every start" — the exact behaviour
    /// this feature exists to prevent.
    /// </summary>
    public static int ResolveUpdateFrequencySeconds(string? rawValue)
    {
        // Invariant culture with NumberStyles.Integer means " 3600 " parses, while "1,000", "1e3",
        // "0" and "-5" all give 3600.
        if (!int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed <= 0)
            return DefaultUpdateFrequencySeconds;

        return parsed;
    }

    /// <returns>
    /// True when a fetch is due: either we have nothing usable cached yet (nothing to fall back
    /// on if the fetch then fails, so always go get one) or the TTL has elapsed.
    /// </returns>
    public static bool ShouldFetch(bool hasCachedConfig, long nextAllowedUnixSeconds, long nowUnixSeconds)
    {
        // With nothing cached, the clock is ignored.
        if (!hasCachedConfig)
            return true;

        // Uses >= so a fetch is due exactly at the boundary. A stored 0 makes any positive current
        // time due.
        return nowUnixSeconds >= nextAllowedUnixSeconds;
    }

    /// <summary>
    /// Pushes the next fetch out by the configured frequency. A fetch that succeeds *or* fails resets
    /// the clock the same way — hammering an unreachable server once per tick would only extend
    /// the outage it's trying to work around.
    /// </summary>
    public static long NextAllowedFetchUnixSeconds(long nowUnixSeconds, int frequencySeconds)
    {
        // For example, now 1,700,000,000 with 3600 gives 1,700,003,600.
        return nowUnixSeconds + frequencySeconds;
    }
}
