/*
 * Builds the visual part of a toast notification from its XAML and binds it to the given
 * CustomNotification.
 */
using System.Windows.Controls;
using ToastNotifications.Core;

namespace beltetro.ellaLin.Notifications;

public partial class CustomDisplayPart : NotificationDisplayPart
{
    public CustomDisplayPart(CustomNotification customNotification)
    {
        InitializeComponent();
        Bind(customNotification);
    }
}
