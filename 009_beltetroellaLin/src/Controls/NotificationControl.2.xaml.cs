/*
 * Shows one overlay panel for the current notification kind, driven by events from the
 * NotificationService found in the application's service provider. A prebuilt view is mapped to
 * each supported kind and reused on every show. A None event or the close button hides the panel
 * and detaches its content.
 */
using beltetro.ellaLin.Infrastructure.Helpers;
using beltetro.ellaLin.Infrastructure.Models.Enums;
using beltetro.ellaLin.Infrastructure.Providers;
using beltetro.ellaLin.Services;
using System.Windows;
using System.Windows.Controls;

namespace beltetro.ellaLin.Controls;

public partial class NotificationControl : UserControl
{
    private readonly Dictionary<NotificationType, UIElement> _templates = new();
    private System.Windows.Input.ICommand CloseCommand;

    public NotificationControl()
    {
        InitializeComponent();
        CloseCommand = new RelayCommand(Close);
        CloseBtn.Command = CloseCommand;
        // If the service is not registered, the control never subscribes and stays hidden.
        var notifications = AppServiceProvider.Provider
            .GetService(typeof(NotificationService)) as NotificationService;
        if (notifications is not null)
            notifications.NotificationTriggered += OnNotificationTriggered;
        // Views are created once and kept, so a notification shown again reuses the same instance
        // and any state it holds.
        _templates[NotificationType.Update] = new Notifications.UpdateNotification();
        _templates[NotificationType.ConnectionTrouble] = new Notifications.ConnectionTrouble();
    }

    private void OnNotificationTriggered(NotificationType type)
    {
        // Dispatcher.Invoke runs the update on the control's UI thread and blocks the caller until
        // it finishes.
        Dispatcher.Invoke(() =>
        {
            if (type == NotificationType.None)
            {
                root.Visibility = Visibility.Hidden;
                OverlayContent.Content = null;
                return;
            }

            // Kinds without a registered view are ignored, so whatever was shown before stays
            // shown.
            if (_templates.TryGetValue(type, out var element))
            {
                OverlayContent.Content = element;
                root.Visibility = Visibility.Visible;
            }
        });
    }

    /// <summary>
    /// Hides only this control's panel; the service is not told, so a later event can show the
    /// panel again.
    /// </summary>
    private void Close()
    {
        root.Visibility = Visibility.Hidden;
        OverlayContent.Content = null;
    }
}
