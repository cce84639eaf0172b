/*
 * Defines a toast for the ToastNotifications library that exposes its text and a background brush
 * derived from its type, raising PropertyChanged so a bound display part can update. Setting
 * NotificationType picks a brush for that type, caches it per instance, then assigns
 * BackgroundBrush.
 */
using System.Windows.Media;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using beltetro.ellaLin.Models.Enums;
using ToastNotifications.Core;

namespace beltetro.ellaLin.Notifications;

public class CustomNotification : NotificationBase, INotifyPropertyChanged
{

    private NotificationDisplayPart? _customDisplayPart;

    /// <summary>
    /// Created on first access with this notification and reused afterwards.
    /// </summary>
    public override NotificationDisplayPart DisplayPart => _customDisplayPart ??= new CustomDisplayPart(this);

    /// <summary>
    /// One brush per notification type, built once per instance and reused when that type is set
    /// again.
    /// </summary>
    private readonly Dictionary<NotificationType, SolidColorBrush> _brushes = new();

    public CustomNotification(string message, NotificationType notificationType) : base(message, null)
    {
        Message = message;
        NotificationType = notificationType;
    }

    private string _message;

    public string Message
    {
        get => _message;
        set
        {
            _message = value;
            OnPropertyChanged();
        }
    }

    private NotificationType _notificationType;

    public NotificationType NotificationType
    {
        get => _notificationType;
        set
        {
            // Skips only when the type is unchanged and a brush already exists; during
            // construction the brush is still null, so even a type equal to the enum default gets
            // a brush.
            if (value == _notificationType && _backgroundBrush != null)
                return;

            _notificationType = value;

            if (!_brushes.TryGetValue(
                    _notificationType,
                    out var brush))
            {
                // Regular and Warning each have their own color; every other type falls back to
                // the third color.
                brush = new SolidColorBrush(
                    _notificationType == NotificationType.Regular
                        ? Color.FromRgb(79, 79, 79)
                        : _notificationType == NotificationType.Warning
                            ? Color.FromRgb(255, 193, 7)
                            : Color.FromRgb(0, 0, 0));

                _brushes[_notificationType] = brush;
            }

            BackgroundBrush = brush;
        }
    }

    private SolidColorBrush _backgroundBrush;

    public SolidColorBrush BackgroundBrush
    {
        get => _backgroundBrush;
        set
        {
            // Assigning a brush equal to the current one raises no PropertyChanged.
            if (Equals(value, _backgroundBrush))
                return;

            _backgroundBrush = value;
            OnPropertyChanged();
        }
    }

    #region NotifyPropertyChanged

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// The property name is filled in automatically through CallerMemberName, so setters call this
    /// without arguments.
    /// </summary>
    protected virtual void OnPropertyChanged(
        [CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(
            this,
            new PropertyChangedEventArgs(propertyName));
    }

    #endregion

}
