/*
 * Marshals callbacks onto the thread that a JoinableTaskContext treats as its main thread, using a
 * factory built once by Initialize. Until Initialize has run, each Run overload does nothing, and
 * the generic one returns default. When already on the main thread, the callback runs inline.
 * Otherwise the caller is blocked in JoinableTaskFactory.Run while the work switches to the main
 * thread, so any thread gets a synchronous call.
 */
using Microsoft.VisualStudio.Threading;

namespace beltetro.ellaLin.Core.Providers;

public class SynchronizationContextProvider
{
    private JoinableTaskFactory? _joinableTaskFactory;
    private JoinableTaskCollection? _joinableTaskCollection;

    public void Initialize()
    {
        // The parameterless JoinableTaskContext takes the calling thread and its
        // SynchronizationContext as the main thread, so Initialize has to be called from the UI
        // thread.
        _joinableTaskCollection = new JoinableTaskCollection(new JoinableTaskContext());
        _joinableTaskFactory = new JoinableTaskFactory(_joinableTaskCollection!);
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

        _joinableTaskFactory.Run(async () =>
        {
            if (token.IsCancellationRequested) return;

            await _joinableTaskFactory.SwitchToMainThreadAsync();

            // The token is checked again after the switch because cancellation can arrive while
            // waiting for the main thread; a cancelled call skips the action without throwing.
            if (token.IsCancellationRequested) return;

            action();
        });
    }

    public T? Run<T>(Func<T?> func, CancellationToken token = default)
    {
        if (token.IsCancellationRequested) return default;
        if (_joinableTaskFactory is null) return default;

        if (_joinableTaskFactory.Context.IsOnMainThread)
            return func();

        return _joinableTaskFactory.Run(async () =>
        {
            if (token.IsCancellationRequested) return default;

            await _joinableTaskFactory.SwitchToMainThreadAsync();
            return token.IsCancellationRequested ? default : func();
        });
    }
    
    public void Run(Func<Task> action)
    {
        if (_joinableTaskFactory is null) return;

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
