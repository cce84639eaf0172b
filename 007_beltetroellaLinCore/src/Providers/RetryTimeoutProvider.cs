/*
 * Holds the fixed per-operation retry policies (attempt count, per-attempt timeouts, base delays
 * between attempts, jitter ceiling) and looks up the timeout or delay for a given attempt. Both
 * lookups take a zero-based index and clamp it to the last array entry, so a caller may pass an
 * index past the array's end and keep getting the final value.
 */
namespace beltetro.ellaLin.Core.Providers;

public class RetryTimeoutProvider
{
    public static RetryPolicy GeoIp { get; } = new()
    {
        MaxAttempts = 6,
        Timeouts =
        [
            TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(3),
            TimeSpan.FromSeconds(4),
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(6),
            TimeSpan.FromSeconds(10),

        ],
        Delays =
        [
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(4),
            TimeSpan.FromSeconds(8),
            TimeSpan.FromSeconds(16),
        ],
        JitterMaxMs = 500
    };

    /// <summary>
    /// Same timeouts and delays as Simple; only the jitter differs (up to 5 s here against 1 s
    /// there), which spreads out retries more widely.
    /// </summary>
    public static RetryPolicy Background { get; } = new()
    {
        MaxAttempts = 5,
        Timeouts =
        [
            TimeSpan.FromSeconds(45),
            TimeSpan.FromSeconds(45),
            TimeSpan.FromSeconds(45),
            TimeSpan.FromSeconds(45),
            TimeSpan.FromSeconds(45),
        ],
        Delays =
        [
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(20),
            TimeSpan.FromSeconds(40),
        ],
        JitterMaxMs = 5000
    };

    public static RetryPolicy Auth { get; } = new()
    {
        MaxAttempts = 5,
        Timeouts =
        [
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(15),
            TimeSpan.FromSeconds(20),
            TimeSpan.FromSeconds(30),
            TimeSpan.FromSeconds(40),
        ],
        Delays =
        [
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(4),
            TimeSpan.FromSeconds(8),
        ],
        JitterMaxMs = 500
    };

    public static RetryPolicy Simple { get; } = new()
    {
        MaxAttempts = 5,
        Timeouts =
        [
            TimeSpan.FromSeconds(45),
            TimeSpan.FromSeconds(45),
            TimeSpan.FromSeconds(45),
            TimeSpan.FromSeconds(45),
            TimeSpan.FromSeconds(45),
        ],
        Delays =
        [
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(20),
            TimeSpan.FromSeconds(40),
        ],
        JitterMaxMs = 1000
    };

    public static RetryPolicy Init { get; } = new()
    {
        MaxAttempts = 5,
        Timeouts =
        [
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(20),
            TimeSpan.FromSeconds(30),
            TimeSpan.FromSeconds(40),
            TimeSpan.FromSeconds(50),

        ],
        Delays =
        [
            TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(4),
            TimeSpan.FromSeconds(8),
            TimeSpan.FromSeconds(16),
        ],
        JitterMaxMs = 1000
    };

    /// <summary>
    /// Authorize has a single delay entry, so the clamp in GetRetryDelay makes every retry wait 5 s
    /// plus up to 500 ms of jitter, while the timeout grows per attempt.
    /// </summary>
    public static RetryPolicy Authorize { get; } = new()
    {
        MaxAttempts = 6,
        Timeouts =
        [
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(15),
            TimeSpan.FromSeconds(15),
            TimeSpan.FromSeconds(15),
            TimeSpan.FromSeconds(30),
        ],
        Delays = [TimeSpan.FromSeconds(5)],
        JitterMaxMs = 500
    };

    public static RetryPolicy ChangeIp { get; } = new()
    {
        MaxAttempts = 3,
        Timeouts =
        [
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(15),
            TimeSpan.FromSeconds(20),
        ],
        Delays =
        [
            TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(4),
            TimeSpan.FromSeconds(8),
        ],
        JitterMaxMs = 500
    };

    /// <summary>
    /// Timeout for a zero-based attempt; indices past the array return its last entry, e.g. GeoIp
    /// attempt 9 gets 10 s.
    /// </summary>
    public TimeSpan GetTimeout(RetryPolicy policy, int attempt)
    {
        var t = policy.Timeouts;

        if (attempt >= t.Length)
            return t[^1];

        return t[attempt];
    }

    /// <summary>
    /// Base delay after a zero-based failed attempt, clamped to the last entry, plus random jitter.
    /// For example, Auth with failedAttempt 6 uses d[^1] = 8 s and adds 0–500 ms.
    /// </summary>
    public TimeSpan GetRetryDelay(RetryPolicy policy, int failedAttempt)
    {
        var d = policy.Delays;

        var baseDelay = failedAttempt < d.Length ? d[failedAttempt] : d[^1];

        // Random.Shared.Next's upper bound is exclusive, so the +1 lets jitter reach JitterMaxMs
        // itself; a value of 0 or below adds nothing.
        if (policy.JitterMaxMs > 0)
            baseDelay += TimeSpan.FromMilliseconds(Random.Shared.Next(0, policy.JitterMaxMs + 1));

        return baseDelay;
    }
}
