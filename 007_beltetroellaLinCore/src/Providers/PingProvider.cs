/*
 * Measures how reachable and fast a server is in three independent ways, each turning failures
 * into a false or zero result instead of an exception. TryPingServerAsync times four sequential
 * TCP connects to the server's "httpd" endpoint and writes minimum, maximum and average
 * milliseconds back onto the server. IsServerAvailableAsync sends one ICMP echo to the first
 * public IP, through SendPingWithCancelAsync, which turns the event-based Ping API into a
 * cancellable Task. GetDownloadSpeedMbpsAsync streams a sample file from the same "httpd" endpoint
 * and converts bytes over time into megabits per second.
 */
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Interfaces;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Models;

namespace beltetro.ellaLin.Core.Providers;

public class PingProvider
{
    /// <summary>
    /// Taken from ServiceLocator when the instance is constructed, so that logger must already be
    /// set up by the first time a PingProvider is created.
    /// </summary>
    private readonly ILogger _logger = ServiceLocator.Logger;
    
    /// <summary>
    /// Returns true when at least one of the four connects succeeds, and only then overwrites
    /// MinPing, MaxPing and AvgPing; after a full failure or cancellation the server's earlier
    /// values stay as they were.
    /// </summary>
    public async Task<bool> TryPingServerAsync(Server server, CancellationToken token)
    {
        var isSuccess = false;
        try
        {
            token.ThrowIfCancellationRequested();

            // A missing "httpd" entry, an empty Ip or a null Port returns false before any network
            // traffic, without logging.
            if (server.Services == null || !server.Services.TryGetValue("httpd", out var httpService) ||
                string.IsNullOrEmpty(httpService.Ip) || httpService.Port is null)
            {
                return false;
            }

            const int numberOfPings = 4;
            // Each slot gets the elapsed milliseconds of one attempt, or -1 for a failed attempt;
            // the aggregate helpers skip negative slots.
            var roundtripTimes = new long[numberOfPings];
            var hasAtLeastOneSuccess = false;

            for (var i = 0; i < numberOfPings; i++)
            {
                token.ThrowIfCancellationRequested();

                try
                {
                    // Attempts run one after another, each capped at 1000 ms, so a run of
                    // unreachable attempts takes about four seconds in total.
                    roundtripTimes[i] = await MeasureTcpConnectTimeAsync(
                        httpService.Ip,
                        httpService.Port.Value,
                        timeoutMs: 1000,
                        token: token);
                    hasAtLeastOneSuccess = true;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Only the caller's cancellation is rethrown, to reach the outer handler; a
                    // 1000 ms attempt timeout also raises OperationCanceledException, but because
                    // the caller's token is not cancelled it falls to the next handler and counts
                    // as a failed attempt.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogError("TCP connect ping failed: " + ex.Message);
                    roundtripTimes[i] = -1;
                }
            }

            if (hasAtLeastOneSuccess)
            {
                // Example: times {12, -1, 8, 20} give min 8, max 20 and average 40/3 = 13.33,
                // which the int cast truncates to 13.
                server.MinPing = (int)GetMinRoundtripTime(roundtripTimes);
                server.MaxPing = (int)GetMaxRoundtripTime(roundtripTimes);
                server.AvgPing = (int)GetAverageRoundtripTime(roundtripTimes);
            }

            isSuccess = hasAtLeastOneSuccess;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is logged and reported as false rather than propagated to the caller.
            _logger.LogInformation("Ping testing was cancelled.");
            isSuccess = false;
        }
        catch (Exception ex)
        {
            _logger.LogError("General ping error: " + ex.Message);
        }

        return isSuccess;
    }
    
    /// <summary>
    /// Times the whole ConnectAsync call, which ends when either the timeout or the caller's token
    /// fires; the client is disposed on return, so only connection setup is measured, and any
    /// failure propagates to the caller.
    /// </summary>
    private static async Task<long> MeasureTcpConnectTimeAsync(string host, int port, int timeoutMs, CancellationToken token)
    {
        using var client = new TcpClient();
        using var timeoutCts = new CancellationTokenSource(timeoutMs);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, token);

        var sw = Stopwatch.StartNew();
        await client.ConnectAsync(host, port, linkedCts.Token);
        sw.Stop();

        return sw.ElapsedMilliseconds;
    }
    
    /// <summary>
    /// Reachability check only: true just for an IPStatus.Success reply, with no latency written to
    /// the server.
    /// </summary>
    public async Task<bool> IsServerAvailableAsync(Server server, CancellationToken token)
    {
        try
        {
            token.ThrowIfCancellationRequested();

            // A null or empty PublicIps list leaves hostIp null, which the next check turns into
            // false.
            var hostIp = server.PublicIps?.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(hostIp))
            {
                return false;
            }

            // The using keeps the Ping alive until the awaited reply arrives, which
            // SendPingWithCancelAsync needs because it uses the instance until PingCompleted
            // fires.
            using var ping = new Ping();
            var reply = await SendPingWithCancelAsync(ping, hostIp, timeout: 1000,
                options: new PingOptions(), token);

            return reply?.Status == IPStatus.Success;
        }
        catch (OperationCanceledException)
        {
            return false; // cancelled
        }
        catch (Exception ex)
        {
            _logger.LogError("Availability ping failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The token's callback calls SendAsyncCancel, which makes Ping raise PingCompleted with
    /// Cancelled set; the handler then completes the Task as cancelled, faulted or with the reply.
    /// </summary>
    public Task<PingReply?> SendPingWithCancelAsync(Ping ping, string host,
        int timeout, PingOptions options, CancellationToken? token)
    {
        var tcs = new TaskCompletionSource<PingReply?>();

        // Bind the ping instance's own cancel to our token.
        var registration = token?.Register(() =>
        {
            try
            {
                ping.SendAsyncCancel();
            }
            catch
            {
                /* ignore */
            }
        });

        // Subscribe with a local handler
        ping.PingCompleted += OnCompleted;
        // The echo carries a 32-byte zero-filled payload.
        ping.SendAsync(host, timeout, new byte[32], options);

        return tcs.Task;

        // This handler unregisters itself after completing
        void OnCompleted(object? s, PingCompletedEventArgs e)
        {
            // Unsubscribing here means a later SendAsync on the same Ping instance does not fire
            // this handler again.
            ping.PingCompleted -= OnCompleted; // <-- unregister
            registration?.Dispose();

            if (e.Cancelled || token?.IsCancellationRequested == true)
                tcs.TrySetCanceled(token ?? CancellationToken.None);
            else if (e.Error != null)
                tcs.TrySetException(e.Error);
            else
                tcs.TrySetResult(e.Reply);
        }
    }

    /// <summary>
    /// Returns 0 for a missing endpoint, any error and any cancellation, so partial data read
    /// before a failure is discarded; the whole measurement is capped at 20 seconds, combined with
    /// the caller's optional token.
    /// </summary>
    public async Task<double> GetDownloadSpeedMbpsAsync(
        Server server,
        CancellationToken? token,
        int maxBytes = 5 * 1024 * 1024 // 5 MB sample
    )
    {
        using var totalCts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var totalToken = totalCts.Token;
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(totalToken, token ?? CancellationToken.None);

        if (server.Services == null || !server.Services.TryGetValue("httpd", out var httpService)) return 0;
        if (string.IsNullOrEmpty(httpService.Ip) || httpService.Port is null) return 0;

        var downloadUrl = $"http://{httpService.Ip}:{httpService.Port}/speedtest/speedtest/random4000x4000.jpg";

        using var httpClient = AppHttpClientFactory.CreateClient(timeout: TimeSpan.FromSeconds(5)); // Per-request timeout

        var buffer = new byte[8192];
        var totalBytes = 0;
        var sw = new Stopwatch();

        try
        {
            await using var stream = await httpClient.GetStreamAsync(downloadUrl, linkedCts.Token);
            // Started only after GetStreamAsync returns, so connection and response-header time
            // are left out of the rate.
            sw.Start();
            do
            {
                var bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, linkedCts.Token);
                if (bytesRead == 0) break;
                // The loop stops at end of stream or once maxBytes is reached, and can overshoot
                // maxBytes by up to one 8192-byte buffer.
                totalBytes += bytesRead;
            } while (totalBytes < maxBytes);

            sw.Stop();
        }
        catch (OperationCanceledException)
        {
            return 0;
        }
        catch (Exception)
        {
            return 0;
        }

        if (sw.Elapsed.TotalSeconds == 0) return 0;
        // 8 bits = 1 byte
        var mbps = (totalBytes * 8) / (sw.Elapsed.TotalSeconds * 1_000_000); // 결과는 Mbps
        return Math.Round(mbps, 2);
    }
    
    /// <summary>
    /// Returns -1 when every slot is negative, because minRoundtripTime then stays at
    /// long.MaxValue.
    /// </summary>
    private long GetMinRoundtripTime(long[] roundtripTimes)
    {
        var minRoundtripTime = long.MaxValue;

        foreach (var rt in roundtripTimes)
        {
            if (rt < 0) continue;

            if (rt < minRoundtripTime)
                minRoundtripTime = rt;
        }

        return minRoundtripTime == long.MaxValue ? -1 : minRoundtripTime;
    }

    /// <summary>
    /// Prepending -1 makes an all-failed or empty array give -1 instead of throwing; the maximum is
    /// never negative otherwise, so the sentinel never wins over a real time.
    /// </summary>
    private static long GetMaxRoundtripTime(long[] roundtripTimes) => roundtripTimes.Prepend(-1).Max();

    private static double GetAverageRoundtripTime(long[] roundtripTimes)
    {
        var count = 0;
        long total = 0;
        foreach (var rt in roundtripTimes)
        {
            if (rt < 0) continue;
            count++;
            total += rt;
        }

        // Only non-negative slots are counted; with none, -1 matches the sentinel of the other
        // helpers.
        return count == 0 ? -1 : (double)total / count;
    }
}
