// Stand-in for the ToastNotifications package (not served here): closes each toast after its
// lifetime, and the oldest one when more than the maximum count would be shown.
using System.Windows.Threading;
using ToastNotifications.Core;

namespace ToastNotifications.Lifetime;

public class MaximumNotificationCount
{
    private MaximumNotificationCount(int count)
    {
        Count = count;
    }

    internal int Count { get; }

    public static MaximumNotificationCount FromCount(int count) => new(count);
}

public class TimeAndCountBasedLifetimeSupervisor
{
    private readonly TimeSpan _notificationLifetime;
    private readonly int _maximumCount;
    private readonly List<INotification> _shown = new();

    public TimeAndCountBasedLifetimeSupervisor(TimeSpan notificationLifetime, MaximumNotificationCount maximumNotificationCount)
    {
        _notificationLifetime = notificationLifetime;
        _maximumCount = maximumNotificationCount.Count;
    }

    internal event Action<INotification>? ShowRequested;

    internal event Action<INotification>? CloseRequested;

    /// <summary>
    /// Runs on the UI thread: the lifetime timer ticks on the dispatcher it is called on.
    /// </summary>
    internal void PushNotification(INotification notification)
    {
        while (_shown.Count > 0 && _shown.Count >= _maximumCount)
            Close(_shown[0]);

        _shown.Add(notification);
        ShowRequested?.Invoke(notification);

        var timer = new DispatcherTimer { Interval = _notificationLifetime };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            Close(notification);
        };
        timer.Start();
    }

    private void Close(INotification notification)
    {
        if (_shown.Remove(notification))
            CloseRequested?.Invoke(notification);
    }
}
