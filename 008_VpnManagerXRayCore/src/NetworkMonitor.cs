/*
 * Samples the byte counters of network interfaces at a fixed interval and reports throughput.
 * StartAsync records a baseline, then repeatedly waits Interval and calls EmitSample, which turns
 * counter differences into per-second rates and raises OnSample. Each sample becomes the baseline
 * for the next, through the shared counters and tick.
 */
using System.Net.NetworkInformation;

namespace VpnManager.XRay.Core;

public sealed class NetworkMonitor
{
    /// <summary>
    /// Keyed by interface Id, this holds the counters from the last snapshot or sample.
    /// </summary>
    private readonly Dictionary<string, (long prevRx, long prevTx)> _lastCounters = new();
    private DateTimeOffset? _lastTick;

    public TimeSpan Interval { get; }
    public Func<NetworkInterface, bool> InterfaceFilter { get; set; }

    public event Action<NetworkMonitorSample>? OnSample;

    public NetworkMonitor(TimeSpan interval)
    {
        Interval = interval;
        // The default filter keeps interfaces that are up, report a positive speed and are neither
        // loopback nor tunnel.
        InterfaceFilter = nic =>
            nic.OperationalStatus == OperationalStatus.Up &&
            nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
            nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
            nic.Speed > 0;
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        CaptureSnapshot();

        while (!cancellationToken.IsCancellationRequested)
        {
            // Cancellation during the wait ends the loop quietly instead of throwing.
            try { await Task.Delay(Interval, cancellationToken); }
            catch (OperationCanceledException) { break; }

            EmitSample();
        }
    }

    private void CaptureSnapshot()
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(InterfaceFilter))
        {
            var s = nic.GetIPStatistics();
            _lastCounters[nic.Id] = (s.BytesReceived, s.BytesSent);
        }

        _lastTick = DateTimeOffset.UtcNow;
    }

    private void EmitSample()
    {
        var now = DateTimeOffset.UtcNow;

        // Without a baseline no rate can be computed, so this call only records one.
        if (_lastTick is null)
        {
            CaptureSnapshot();
            return;
        }

        var dt = (now - _lastTick.Value).TotalSeconds;
        // A zero or negative elapsed time would give infinite or negative rates, so the sample is
        // skipped and the old baseline is kept.
        if (dt <= 0) return;

        var nics = NetworkInterface.GetAllNetworkInterfaces().Where(InterfaceFilter).ToList();

        long totalRx = 0, totalTx = 0;
        var details = new List<InterfaceSample>(nics.Count);

        foreach (var nic in nics)
        {
            var stats = nic.GetIPStatistics();
            var id = nic.Id;

            // An interface missing from the baseline is compared with zero, so its whole counter
            // counts as this interval's traffic.
            var (prevRx, prevTx) = _lastCounters.TryGetValue(id, out var prev) ? prev : (0L, 0L);
            var deltaRx = SafeDelta(prevRx, stats.BytesReceived);
            var deltaTx = SafeDelta(prevTx, stats.BytesSent);

            totalRx += deltaRx;
            totalTx += deltaTx;

            // For example, previous received 1000, current 4000 and dt 2 seconds give
            // ReceiveBytesPerSec 1500.
            details.Add(new InterfaceSample(
                Id: nic.Id,
                Name: nic.Name,
                BytesReceived: stats.BytesReceived,
                BytesSent: stats.BytesSent,
                ReceiveBytesPerSec: deltaRx / dt,
                SendBytesPerSec: deltaTx / dt));

            _lastCounters[id] = (stats.BytesReceived, stats.BytesSent);
        }

        _lastTick = now;

        var sample = new NetworkMonitorSample(
            Timestamp: now,
            TotalBytesReceived: _lastCounters.Values.Sum(v => v.prevRx),
            TotalBytesSent:     _lastCounters.Values.Sum(v => v.prevTx),
            ReceiveBytesPerSec: totalRx / dt,
            SendBytesPerSec:    totalTx / dt,
            Interfaces: details);

        // Handlers run synchronously inside the loop, so an exception from one propagates out of
        // StartAsync.
        OnSample?.Invoke(sample);
    }

    /// <summary>
    /// When a counter goes backwards, it is treated as reset and counted from zero, so the delta
    /// is the current count and is never negative.
    /// </summary>
    private static long SafeDelta(long prev, long curr)
        => curr >= prev ? curr - prev : curr;
}

public sealed record NetworkMonitorSample(
    DateTimeOffset Timestamp,
    long TotalBytesReceived,
    long TotalBytesSent,
    double ReceiveBytesPerSec,
    double SendBytesPerSec,
    IReadOnlyList<InterfaceSample> Interfaces);

public sealed record InterfaceSample(
    string Id,
    string Name,
    long BytesReceived,
    long BytesSent,
    double ReceiveBytesPerSec,
    double SendBytesPerSec);
