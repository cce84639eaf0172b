/*
 * Shows one overlay notification at a time in response to NotificationService events. Each
 * notification type maps to a view that is built once in the constructor and reused on every
 * trigger. The type None, or the close button, collapses the overlay and clears its content.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using beltetro.ellaLin.Controls.Notifications;
using beltetro.ellaLin.Infrastructure.Helpers;
using beltetro.ellaLin.Infrastructure.Models.Enums;
using beltetro.ellaLin.Infrastructure.Providers;
using beltetro.ellaLin.Services;

namespace beltetro.ellaLin.Controls
{
    public partial class NotificationControl : UserControl
    {
        /// <summary>
        /// Holds one instance per type; showing the same type again puts the same element back into
        /// OverlayContent.
        /// </summary>
        private readonly Dictionary<NotificationType, UIElement> _templates = new();
        
        private ICommand CloseCommand;
        
        public NotificationControl()
        {
            InitializeComponent();
            
            CloseCommand = new RelayCommand(Close);
            CloseBtn.Command = CloseCommand;
            
            // If the service cannot be resolved, no subscription is made, and the overlay then
            // changes only through Close.
            var notificationsService = AppServiceProvider.Provider.GetService(typeof(NotificationService)) as NotificationService;

            if (notificationsService != null)
            {
                notificationsService.NotificationTriggered += OnNotificationTriggered;
            }
            
            _templates[NotificationType.Update] = new UpdateNotification();
            _templates[NotificationType.ConnectionTrouble] = new ConnectionTrouble();
            
        }

        private void OnNotificationTriggered(NotificationType type)
        {
            // Invoke runs the update on the UI thread and blocks the raising thread until it is
            // done, so the event can be raised from another thread.
            Dispatcher.Invoke(() =>
            {
                if (type == NotificationType.None)
                {
                    root.Visibility = Visibility.Collapsed;
                    OverlayContent.Content = null;
                    return;
                }

                // A type with no registered view is ignored and leaves whatever is already
                // showing.
                if (_templates.TryGetValue(type, out var template))
                {
                    OverlayContent.Content = template;
                    root.Visibility = Visibility.Visible;
                }
            });
        }

        private void Close()
        {
            root.Visibility = Visibility.Collapsed;
            OverlayContent.Content = null;
        }
    }
}
