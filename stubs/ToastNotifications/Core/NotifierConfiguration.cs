// Stand-in for the ToastNotifications package (not served here): what the configuration lambda
// passed to Notifier sets.
using System.Windows;
using System.Windows.Threading;
using ToastNotifications.Lifetime;
using ToastNotifications.Position;

namespace ToastNotifications.Core;

public class NotifierConfiguration
{
    public WindowPositionProvider PositionProvider { get; set; }

    public TimeAndCountBasedLifetimeSupervisor LifetimeSupervisor { get; set; }

    public DisplayOptions DisplayOptions { get; } = new();

    /// <summary>
    /// The UI thread the toasts are created and shown on.
    /// </summary>
    public Dispatcher Dispatcher { get; set; } = Application.Current?.Dispatcher;
}

public class DisplayOptions
{
    /// <summary>
    /// True shows the toasts above every window; false keeps them above the parent window only.
    /// </summary>
    public bool TopMost { get; set; } = true;
}
