/*
 * Lazily created singleton that owns one toast Notifier for a window and shows a
 * CustomNotification for each ShowNotificationMessage. Initialize must run first, because messages
 * are only received after it has run. Toasts last three seconds and at most one is on screen.
 * Messages that arrive while a toast is still showing are dropped, not queued.
 */
using System;
using System.Windows;
using beltetro.ellaLin.Models.Messages;
using CommunityToolkit.Mvvm.Messaging;
using ToastNotifications;
using ToastNotifications.Lifetime;
using ToastNotifications.Position;

namespace beltetro.ellaLin.Notifications
{
    public class ToastNotifierProvider
    {
        private static readonly Lazy<ToastNotifierProvider> InstanceValue = new(() => new ToastNotifierProvider());

        private const int LifetimeInSeconds = 3;

        private const int MaxNotificationCount = 1;

        private Notifier _notifier;

        private long _nextNotificationTimestamp;

        public static ToastNotifierProvider Instance => InstanceValue.Value;

        public void Initialize(Window window)
        {
            // Later calls return here, so the notifier stays bound to the first window passed in.
            if (_notifier is not null)
                return;

            _notifier = new Notifier(cfg =>
            {
                cfg.PositionProvider            = new WindowPositionProvider(window, Corner.BottomCenter, 0, 20);
                cfg.LifetimeSupervisor          = new TimeAndCountBasedLifetimeSupervisor(TimeSpan.FromSeconds(LifetimeInSeconds), MaximumNotificationCount.FromCount(MaxNotificationCount));
                cfg.DisplayOptions.TopMost      = false;
                cfg.Dispatcher                  = window.Dispatcher;
            });

            WeakReferenceMessenger.Default.Register<ShowNotificationMessage>(this, OnShowNotification);
        }

        private void OnShowNotification(object recipient, ShowNotificationMessage message)
        {
            // For example, a message at 0 s is shown and moves the next slot to 3 s; a message at
            // 1 s is dropped, and one at 3.5 s is shown.
            if (_nextNotificationTimestamp > DateTime.Now.Ticks)
                return;

            _nextNotificationTimestamp = DateTime.Now.AddSeconds(LifetimeInSeconds).Ticks;

            _notifier?.Notify(() => new CustomNotification(message.Message, message.Type));
        }
    }
}
