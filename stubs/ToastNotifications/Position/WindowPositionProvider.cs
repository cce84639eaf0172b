// Stand-in for the ToastNotifications package (not served here): places the toasts at a corner of
// a window, following the window as it moves or resizes.
using System.Windows;

namespace ToastNotifications.Position;

/// <summary>
/// Holds the corner the callers use.
/// </summary>
public enum Corner
{
    BottomCenter
}

public class WindowPositionProvider
{
    private readonly Corner _corner;
    private readonly double _offsetX;
    private readonly double _offsetY;

    public WindowPositionProvider(Window parentWindow, Corner corner, double offsetX, double offsetY)
    {
        ParentWindow = parentWindow;
        _corner = corner;
        _offsetX = offsetX;
        _offsetY = offsetY;

        parentWindow.LocationChanged += (_, _) => ParentMoved?.Invoke();
        parentWindow.SizeChanged += (_, _) => ParentMoved?.Invoke();
        parentWindow.StateChanged += (_, _) => ParentMoved?.Invoke();
    }

    internal Window ParentWindow { get; }

    internal event Action? ParentMoved;

    /// <summary>
    /// Top-left point, in device-independent units, of a block of toasts of the given size.
    /// </summary>
    internal Point GetPosition(double width, double height)
    {
        // Left and Top of a maximized window still hold its restored place, so the work area
        // stands for it.
        var bounds = ParentWindow.WindowState == WindowState.Maximized
            ? SystemParameters.WorkArea
            : new Rect(ParentWindow.Left, ParentWindow.Top, ParentWindow.ActualWidth, ParentWindow.ActualHeight);

        return _corner switch
        {
            Corner.BottomCenter => new Point(bounds.Left + (bounds.Width - width) / 2 + _offsetX,
                                             bounds.Bottom - height - _offsetY),
            _ => throw new ArgumentOutOfRangeException(nameof(_corner))
        };
    }
}
