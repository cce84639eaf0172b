using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Enums;
using VpnManager.Abstracts.Entities;

namespace beltetro.ellaLin.Core.Providers.Protocols;

/// <summary>
/// Re-establishes a VPN connection that was marked as broken while the app kept running,
/// restoring the tunnel to the current or selected server.
///
/// Each call to <see cref="CheckAndReconnect"/> decides whether to attempt a reconnect.
/// Attempts are spaced with exponential backoff held in memory only, and the backoff state
/// resets once the connection is no longer broken. Only one attempt runs at a time.
/// </summary>
public class ReconnectProvider
{
    private const int BackoffBaseSeconds = 2;
    private const int BackoffMaxSeconds = 30;

    // Caps the 2^n growth so extreme attempt counts cannot overflow.
    private const int BackoffMaxExponent = 5;

    private static readonly TimeSpan AttemptSlotTimeout = TimeSpan.FromMinutes(3);

    /// <summary>
    /// A value of 0 means no attempt is scheduled. Otherwise it holds the UTC ticks after which the
    /// next attempt may start.
    /// </summary>
    private long _nextAttemptTicks;
    /// <summary>
    /// The number of attempts started since the last reset. It selects the next backoff delay.
    /// </summary>
    private int _attempt;
    /// <summary>
    /// This is 1 while an attempt runs, and it is claimed and released with Interlocked.
    /// </summary>
    private int _isChecking;

    /// <summary>
    /// Clears the backoff state so the next reconnect attempt is scheduled from scratch.
    /// </summary>
    public void ResetNextCheckingTime()
    {
        Interlocked.Exchange(ref _nextAttemptTicks, 0);
        Interlocked.Exchange(ref _attempt, 0);
    }

    /// <summary>
    /// Schedules a reconnect attempt on the next check without waiting out the
    /// current backoff delay.
    /// </summary>
    public void RequestAttemptNow()
    {
        // Reset the counter and make a slot immediately available.
        Interlocked.Exchange(ref _attempt, 0);
        Interlocked.Exchange(ref _nextAttemptTicks, DateTimeOffset.UtcNow.UtcTicks);
    }

    /// <summary>
    /// Backoff delay before the attempt with the given zero-based number:
    /// 2s, 4s, 8s, 16s and then capped at 30s.
    /// </summary>
    internal static TimeSpan GetBackoffDelay(int attempt)
    {
        var exponent = Math.Clamp(attempt, 0, BackoffMaxExponent);
        // With the exponent capped at 5 the shift peaks at 2<<5 = 64. Min then returns 30 for
        // every attempt from 4 onward, since 2<<4 = 32.
        return TimeSpan.FromSeconds(Math.Min(BackoffBaseSeconds << exponent, BackoffMaxSeconds));
    }

    public void CheckAndReconnect()
    {
        var authState = ServiceLocator.AuthService.State;
        if (authState is not AuthState.Authorized)
        {
            return;
        }

        // This is only an early exit. The slot is actually claimed by the CompareExchange further
        // down.
        if (Volatile.Read(ref _isChecking) != 0)
        {
            return;
        }

        var vpnService = ServiceLocator.VpnService;
        if (!vpnService.IsConnectionBroken)
        {
            // A healthy connection clears the backoff, so the next breakage starts again at 2 s.
            ResetNextCheckingTime();
            return;
        }

        if (vpnService.CurrentState != VpnState.Disconnected)
        {
            return;
        }

        if (vpnService.IsChangingServer)
        {
            return;
        }

        if (ServiceLocator.AutoProtocolConnectService.IsAutoConnecting)
        {
            return;
        }

        if (ProviderLocator.NetworkProvider.NetworkStatus != NetworkStatus.Connected)
        {
            return;
        }

        var currentTicks = DateTimeOffset.UtcNow.UtcTicks;
        var scheduledTicks = Interlocked.Read(ref _nextAttemptTicks);
        // The first check after a breakage only schedules the attempt, so CheckAndReconnect must
        // be called repeatedly. For example, a break seen at t=0 gives attempt 1 at the first
        // check at or after t=2 s. If the connection is still broken afterwards, attempt 2 waits 4
        // s from the check that schedules it.
        if (scheduledTicks == 0)
        {
            // No attempt pending: wait out the backoff delay before the next one.
            // CompareExchange keeps the schedule set by a concurrent RequestAttemptNow.
            var delay = GetBackoffDelay(Volatile.Read(ref _attempt));
            Interlocked.CompareExchange(ref _nextAttemptTicks, currentTicks + delay.Ticks, 0);
            ServiceLocator.Logger.LogInformation($"Reconnect attempt {Volatile.Read(ref _attempt) + 1} scheduled in {delay.TotalSeconds:0} s.");
            return;
        }

        if (currentTicks < scheduledTicks)
        {
            return;
        }

        // This can lose to another caller that passed the earlier checks at the same time. Only
        // one of them starts an attempt.
        if (Interlocked.CompareExchange(ref _isChecking, 1, 0) != 0)
        {
            return;
        }

        // Consume the scheduled slot before the awaited connect so a retimed
        // RequestAttemptNow is not wiped out when this attempt completes.
        Interlocked.Exchange(ref _nextAttemptTicks, 0);
        // Increment returns the new value, so logged attempt numbers start at 1. The next delay
        // already uses this count, for example 4 s after the first attempt.
        var attempt = Interlocked.Increment(ref _attempt);
        _ = Task.Run(async () =>
        {
            try
            {
                // A server change that overtook the broken state wins over the reconnect
                // of the old server: the explicitly chosen server is used instead.
                var server = vpnService.CurrentServer ?? ServiceLocator.ServersService.GetCurrentServer();
                if (server is null)
                {
                    ServiceLocator.Logger.LogInformation($"Reconnect attempt {attempt} skipped: no server to reconnect to.");
                    return;
                }

                ServiceLocator.Logger.LogInformation($"Reconnect attempt {attempt} to server {server.Id}.");
                // WaitAsync stops waiting after three minutes but does not stop ConnectAsync,
                // which may still be running after the slot is released.
                await vpnService.ConnectAsync(server).WaitAsync(AttemptSlotTimeout);
            }
            catch (TimeoutException)
            {
                // A connect that has not returned this long after its attempt started is
                // considered hung. The operation cannot be cancelled — releasing the
                // reconnect slot lets the next attempt be scheduled again.
                ServiceLocator.Logger.LogError(
                    $"Reconnect attempt {attempt} has not returned after {AttemptSlotTimeout.TotalMinutes:0} min; " +
                     "releasing the reconnect slot.");
            }
            catch (Exception ex)
            {
                ServiceLocator.Logger.LogError($"Reconnect attempt {attempt} failed: {ex.Message}");
            }
            finally
            {
                // The slot is released on every path, including a skip with no server, a timeout
                // and a failure.
                Interlocked.Exchange(ref _isChecking, 0);
            }
        });
    }
}
