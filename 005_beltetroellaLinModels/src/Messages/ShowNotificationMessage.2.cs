/*
 * Carries a notification text and its notification type, fixed at construction.
 */
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models.Messages;

public class ShowNotificationMessage(string message, NotificationType type)
{
    public string Message { get; } = message;
    public NotificationType Type { get; } = type;
}
