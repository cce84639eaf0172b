/*
 * Runs delegates on the main thread of a JoinableTaskContext that Initialize creates, so
 * Initialize must be called first; until then every method returns without running anything, or
 * returns default. Each method runs the delegate inline when the caller is already on the main
 * thread, and otherwise either blocks the caller until it has run (the Run overloads) or schedules
 * it and returns at once (Post).
 */
using Microsoft.VisualStudio.Threading;

namespace beltetro.ellaLin.Core.Providers;

public class SynchronizationContextProvider
{
    private JoinableTaskFactory _joinableTaskFactory;
    private JoinableTaskCollection _joinableTaskCollection;

    public void Initialize()
    {
        // The parameterless JoinableTaskContext takes the thread that calls Initialize as its main
        // thread, so Initialize must run on the UI thread.
        _joinableTaskCollection = new JoinableTaskCollection(new JoinableTaskContext());
        _joinableTaskFactory = new JoinableTaskFactory(_joinableTaskCollection);
    }

    public void Run(Action action, CancellationToken token = default)
    {
        if (token.IsCancellationRequested) return;

        if (_joinableTaskFactory is null) return;

        if (_joinableTaskFactory.Context.IsOnMainThread)
        {
            action();
            return;
        }

        // Blocks the background caller until the action has run on the main thread.
        _joinableTaskFactory.Run(async () =>
        {
            // Cancellation is checked again after the switch, because the switch can wait; a token
            // cancelled during that wait skips the action.
            if (token.IsCancellationRequested) return;

            await _joinableTaskFactory.SwitchToMainThreadAsync();

            if (token.IsCancellationRequested) return;

            action();
        });
    }

    public void Post(Action action)
    {
        if (_joinableTaskFactory is null) return;

        if (_joinableTaskFactory.Context.IsOnMainThread)
        {
            action();
            return;
        }

        // The returned task is discarded, so Post returns immediately and the caller gets no
        // signal when the action has run.
        _joinableTaskFactory.RunAsync(async () =>
        {
            await _joinableTaskFactory.SwitchToMainThreadAsync();

            action();
        });
    }

    /// <summary>
    /// default is returned both when skipped and when func itself yields it, so callers cannot tell
    /// the two apart.
    /// </summary>
    public T? Run<T>(Func<T> func, CancellationToken token = default)
    {
        if (token.IsCancellationRequested) return default;

        if (_joinableTaskFactory is null) return default;

        if (_joinableTaskFactory.Context.IsOnMainThread)
        {
            return func();
        }

#pragma warning disable CS8603 // Possible null reference return.
        return _joinableTaskFactory.Run(async () =>
        {
            if (token.IsCancellationRequested) return default;

            await _joinableTaskFactory.SwitchToMainThreadAsync();

            return !token.IsCancellationRequested ? func() : default;
        });
#pragma warning restore CS8603 // Possible null reference return.
    }

    public void Run(Func<Task> action)
    {
        if (_joinableTaskFactory is null) return;

        // On the main thread the task is started and Run returns without waiting for it; off the
        // main thread the caller blocks until it completes.
        if (_joinableTaskFactory.Context.IsOnMainThread)
        {
            action();
            return;
        }

        _joinableTaskFactory.Run(async () =>
        {
            await _joinableTaskFactory.SwitchToMainThreadAsync();

            await action().ConfigureAwait(true);
        });
    }
}
