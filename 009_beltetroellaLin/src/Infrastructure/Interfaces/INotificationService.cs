/*
 * Notification service whose NotificationTriggered event carries the shown NotificationType;
 * hiding takes no type.
 */
using beltetro.ellaLin.Infrastructure.Models.Enums;

namespace beltetro.ellaLin.Infrastructure.Interfaces;

public interface INotificationService
{
    event Action<NotificationType> NotificationTriggered;
    void ShowNotification(NotificationType type);
    void HideNotification();
}
