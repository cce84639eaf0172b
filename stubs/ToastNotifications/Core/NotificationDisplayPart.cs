// Stand-in for the ToastNotifications package (not served here): the base of a toast's view.
using System.Windows.Controls;

namespace ToastNotifications.Core;

public class NotificationDisplayPart : UserControl
{
    /// <summary>
    /// Makes the notification the view's DataContext, so the view's bindings read it.
    /// </summary>
    public void Bind(INotification notification)
    {
        DataContext = notification;
    }
}
