// Stand-in for the ToastNotifications package (not served here): a toast's model, which hands the
// notifier the element to show.
namespace ToastNotifications.Core;

public interface INotification
{
    NotificationDisplayPart DisplayPart { get; }
}

public abstract class NotificationBase : INotification
{
    protected NotificationBase(string message, MessageOptions options)
    {
        Text = message;
    }

    /// <summary>
    /// The message text, also the title of the toast window (what a screen reader names it by).
    /// </summary>
    internal string Text { get; }

    public abstract NotificationDisplayPart DisplayPart { get; }
}

/// <summary>
/// Options of one message; the callers pass none (null).
/// </summary>
public class MessageOptions
{
}
