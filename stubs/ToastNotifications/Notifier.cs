// Stand-in for the ToastNotifications package (not served here): shows toasts in one borderless,
// non-activating window at the position provider's corner, stacked, for as long as the lifetime
// supervisor keeps them.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ToastNotifications.Core;

namespace ToastNotifications;

public class Notifier
{
    private readonly NotifierConfiguration _configuration = new();
    private Window? _window;
    private StackPanel? _stack;

    public Notifier(Action<NotifierConfiguration> configureAction)
    {
        configureAction(_configuration);
        _configuration.LifetimeSupervisor.ShowRequested += Show;
        _configuration.LifetimeSupervisor.CloseRequested += Close;
        _configuration.PositionProvider.ParentMoved += UpdatePosition;
    }

    /// <summary>
    /// The notification is created on the UI thread, as its view and brushes belong to it; this
    /// may be called from any thread.
    /// </summary>
    public void Notify<T>(Func<T> createNotification) where T : INotification
    {
        _configuration.Dispatcher.BeginInvoke(() => _configuration.LifetimeSupervisor.PushNotification(createNotification()));
    }

    private void Show(INotification notification)
    {
        EnsureWindow();
        _stack!.Children.Add(notification.DisplayPart);
        if (notification is NotificationBase { Text: { } text })
            _window!.Title = text;

        // Placed before showing with the last known size; the layout of Show then raises
        // SizeChanged, which places it again with the new size.
        UpdatePosition();
        if (!_window!.IsVisible)
            _window.Show();
    }

    private void Close(INotification notification)
    {
        _stack!.Children.Remove(notification.DisplayPart);
        if (_stack.Children.Count == 0)
            _window!.Hide();
    }

    private void EnsureWindow()
    {
        if (_window != null)
            return;

        _stack = new StackPanel();
        _window = new Window
        {
            Content = _stack,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            ShowInTaskbar = false,
            ShowActivated = false,
            Focusable = false,
            Topmost = _configuration.DisplayOptions.TopMost
        };

        // Not topmost, the toasts still stay above the window they belong to.
        if (!_configuration.DisplayOptions.TopMost && _configuration.PositionProvider.ParentWindow.IsLoaded)
            _window.Owner = _configuration.PositionProvider.ParentWindow;

        _window.SizeChanged += (_, _) => UpdatePosition();
    }

    private void UpdatePosition()
    {
        if (_window == null)
            return;

        var position = _configuration.PositionProvider.GetPosition(_window.ActualWidth, _window.ActualHeight);
        _window.Left = position.X;
        _window.Top = position.Y;
    }
}
