/*
 * Asks for a notification with the given text; the type defaults to Info.
 */
using beltetro.ellaLin.Models.Enums;

namespace beltetro.ellaLin.Models.Messages;

public class ShowNotificationMessage
{
    public ShowNotificationMessage(string message, NotificationType type = NotificationType.Info)
    {
        Message = message;
        Type = type;
    }

    public string Message { get; }

    public NotificationType Type { get; }
}
