/*
 * Relays notification requests to subscribers of NotificationTriggered, and sends a hide as
 * NotificationType.None rather than through a separate event.
 */
using beltetro.ellaLin.Infrastructure.Models.Enums;
using System;

namespace beltetro.ellaLin.Services
{
    public class NotificationService
    {
        public event Action<NotificationType> NotificationTriggered;

        public void ShowNotification(NotificationType type)
        {
            // With no subscriber, this does nothing.
            NotificationTriggered?.Invoke(type);
        }

        public void HideNotification()
        {
            NotificationTriggered?.Invoke(NotificationType.None);
        }
    }
}
