/*
 * Hosts one toast notifier tied to a window and shows toasts requested through
 * ShowNotificationMessage on the weak messenger. Initialize must run first: it builds the notifier
 * and registers for messages, so requests sent earlier are not received. Each accepted message
 * shows a CustomNotification at the window's bottom center and is also announced to screen readers
 * through the main window's automation peer.
 */
using System.Windows;
using System.Diagnostics;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models.Messages;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using ToastNotifications;
using ToastNotifications.Lifetime;
using ToastNotifications.Position;

namespace beltetro.ellaLin.Notifications;

public class ToastNotifierProvider
{
    public ToastNotifierProvider()
    {
    }

    /// <summary>
    /// Lazily created shared instance; the public constructor still allows separate instances.
    /// </summary>
    private static readonly Lazy<ToastNotifierProvider> InstanceValue = new(() => new ToastNotifierProvider());

    public static ToastNotifierProvider Instance => InstanceValue.Value;

    // The duration of the notification
    private const int LifetimeInSeconds = 3;
    /// <summary>
    /// With a count of 1 the lifetime supervisor keeps at most one toast on screen at a time.
    /// </summary>
    private const int MaxNotificationCount = 1;

    private Notifier? _notifier;
    /// <summary>
    /// DateTime.Now ticks before which further messages are dropped.
    /// </summary>
    private long _nextNotificationTimestamp;

    public void Initialize(Window window)
    {
        // Later calls are ignored, so the first window passed in stays the toasts' parent.
        if (_notifier != null)
            return;

        _notifier = new Notifier(cfg =>
        {
            cfg.PositionProvider = new WindowPositionProvider(
                parentWindow: window,
                corner: Corner.BottomCenter,
                offsetX: 0,
                offsetY: 20);

            cfg.LifetimeSupervisor = new TimeAndCountBasedLifetimeSupervisor(
                notificationLifetime: TimeSpan.FromSeconds(LifetimeInSeconds),
                maximumNotificationCount: MaximumNotificationCount.FromCount(MaxNotificationCount));

            // Toasts do not stay above other windows and are dispatched on the parent window's
            // thread.
            cfg.DisplayOptions.TopMost = false;
            cfg.Dispatcher = window.Dispatcher;
        });

        WeakReferenceMessenger.Default.Register<ShowNotificationMessage>(this, OnShowNotification);
    }

    private void OnShowNotification(object recipient, ShowNotificationMessage message)
    {
        // After a toast shown at t = 0, a message at t = 2 s is dropped entirely, announcement
        // included, while one at t = 3.1 s is shown.
        if (DateTime.Now.Ticks < _nextNotificationTimestamp)
            return;

        _nextNotificationTimestamp = DateTime.Now.AddSeconds(LifetimeInSeconds).Ticks;


        _notifier?.Notify<CustomNotification>(
        () => new CustomNotification(message.Message, message.Type));

        AnnounceToScreenReader(message.Message);
    }

    private static void AnnounceToScreenReader(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var window = Application.Current?.MainWindow;
        if (window == null)
        {
            return;
        }

        // Queued on the main window's dispatcher, which may be a different window from the one
        // passed to Initialize.
        window.Dispatcher.BeginInvoke(new Action(() =>
        {
            // Any exception from getting the peer or raising the event is caught and only written
            // to debug output.
            try
            {
                var peer = UIElementAutomationPeer.FromElement(window)
                           ?? UIElementAutomationPeer.CreatePeerForElement(window);
                if (peer == null)
                {
                    return;
                }

                peer.RaiseNotificationEvent(
                    AutomationNotificationKind.ActionCompleted,
                    AutomationNotificationProcessing.ImportantMostRecent,
                    text,
                    activityId: "appToastNotification");
            }
            catch
            {
                Debug.WriteLine("Expected failure: no assistive tech listener");
            }
        }));
    }
}
