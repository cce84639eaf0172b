namespace beltetro.ellaLin.Core.Providers;

/// <summary>
/// How often the providers poll: the IP refresh while connected, when the user counts as idle,
/// the least gap between server status refreshes, and the server list intervals in the
/// foreground and in the background. The list intervals are drawn anew on each call within their
/// range, so that clients do not all ask at the same moment.
/// </summary>
public static class PollingConfig
{
    public static readonly TimeSpan IpRefreshInterval = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan InactivityThreshold = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan ServerStatusMinInterval = TimeSpan.FromMinutes(1);

    public static TimeSpan GetActiveServerListInterval() => Between(TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(45));

    public static TimeSpan GetBackgroundServerListInterval() => Between(TimeSpan.FromHours(3), TimeSpan.FromHours(4));

    private static TimeSpan Between(TimeSpan min, TimeSpan max)
        => min + TimeSpan.FromSeconds(Random.Shared.NextDouble() * (max - min).TotalSeconds);
}
