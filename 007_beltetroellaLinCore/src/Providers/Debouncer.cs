/*
 * Collapses bursts of calls so that only the last scheduled action runs, once its delay passes
 * with no newer call. Each Debounce or DebounceAsync call swaps a fresh linked
 * CancellationTokenSource into _cts under _gate and cancels the one before it. A thread-pool task
 * then waits the delay and runs the action only if its source is still the one held in _cts.
 * Cancel and Dispose clear _cts so pending work is dropped, and exceptions from the action go to
 * UnhandledException instead of the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace beltetro.ellaLin.Core.Providers;

/// <summary>
/// Debounces actions by delaying their execution until the specified time has elapsed since the last invocation.
/// </summary>
public class Debouncer : IDisposable
{
    /// <summary>
    /// Guards _cts and _delay; every read and swap of either happens under this lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Source of the latest scheduled call, or null after Cancel. After its task finishes it stays
    /// here disposed, so a later cancel can throw ObjectDisposedException, which each cancel site
    /// catches.
    /// </summary>
    private CancellationTokenSource? _cts;
    private TimeSpan _delay;
    /// <summary>
    /// Volatile so ThrowIfDisposed can read it without taking the lock.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// Receives exceptions thrown by a debounced action; exceptions thrown by the handlers
    /// themselves are swallowed.
    /// </summary>
    public event Action<Exception>? UnhandledException;

    public Debouncer(TimeSpan delay)
    {
        // Zero is accepted and still defers the action to a pool thread; only negative values are
        // rejected.
        if (delay < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(delay));
        _delay = delay;
    }

    public Debouncer(int millisecondsDelay) : this(TimeSpan.FromMilliseconds(millisecondsDelay)) { }

    public TimeSpan Delay
    {
        get { lock (_gate) return _delay; }
        set
        {
            if (value < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(value));
            lock (_gate) _delay = value;
        }
    }

    /// <summary>
    /// Schedules an action to run after the debounce delay.
    /// </summary>
    public void Debounce(Action action, TimeSpan? delayOverride = null, CancellationToken cancellationToken = default)
    {
        if (action == null) throw new ArgumentNullException(nameof(action));
        ThrowIfDisposed();

        TimeSpan delay;
        CancellationTokenSource? previousCts;
        CancellationTokenSource currentCts;

        lock (_gate)
        {
            // The flag is checked again under the lock, so a Dispose landing between
            // ThrowIfDisposed and here makes the call a silent no-op instead of scheduling work.
            if (_disposed) return;
            
            delay = delayOverride ?? _delay;
            previousCts = _cts;
            // Linking means the caller's token also cancels this pending call.
            currentCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _cts = currentCts;
        }

        // Cancel runs token callbacks synchronously, and calling it after the lock is released
        // keeps them from running while _gate is held.
        try { previousCts?.Cancel(); }
        catch (ObjectDisposedException) { }

        var token = currentCts.Token;

        // CancellationToken.None lets the task always start, so its finally block always disposes
        // currentCts.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delay, token).ConfigureAwait(false);
                bool shouldRun;
                // The delay can end just as a newer call or Cancel replaces _cts, and this check
                // then skips the action. With a 300 ms delay, calls at 0 ms and 100 ms cancel the
                // first wait, and only the second action runs, near 400 ms.
                lock (_gate) { shouldRun = ReferenceEquals(_cts, currentCts); }
                if (shouldRun) action();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                try { UnhandledException?.Invoke(ex); } catch { }
            }
            finally
            {
                currentCts.Dispose();
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Schedules an asynchronous action to run after the debounce delay.
    /// </summary>
    public Task DebounceAsync(Func<Task> asyncAction, TimeSpan? delayOverride = null, CancellationToken cancellationToken = default)
    {
        if (asyncAction == null) throw new ArgumentNullException(nameof(asyncAction));
        ThrowIfDisposed();

        TimeSpan delay;
        CancellationTokenSource? previousCts;
        CancellationTokenSource currentCts;

        lock (_gate)
        {
            if (_disposed)
                return Task.CompletedTask;

            delay = delayOverride ?? _delay;
            previousCts = _cts;
            currentCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _cts = currentCts;
        }

        try { previousCts?.Cancel(); }
        catch (ObjectDisposedException) { }

        var token = currentCts.Token;

        // The returned task completes when the action ends, is skipped or is cancelled; it never
        // faults, because cancellation and errors are caught inside.
        return Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delay, token).ConfigureAwait(false);
                bool shouldRun;
                lock (_gate) { shouldRun = ReferenceEquals(_cts, currentCts); }
                // Awaited inside the try, so asynchronous failures also reach UnhandledException.
                if (shouldRun) await asyncAction().ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                try { UnhandledException?.Invoke(ex); } catch { }
            }
            finally
            {
                currentCts.Dispose();
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Cancels any pending debounced action.
    /// </summary>
    public void Cancel()
    {
        CancellationTokenSource? ctsToCancel;
        lock (_gate)
        {
            ctsToCancel = _cts;
            // Clearing the field too makes a task whose delay has just ended fail its reference
            // check and skip its action.
            _cts = null;
        }
        try { ctsToCancel?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Later Dispose calls return here; after the first one, Debounce and DebounceAsync
            // throw ObjectDisposedException.
            if (_disposed) return;
            _disposed = true;
        }
        Cancel();
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(Debouncer));
    }
}
