/*
 * Toast notification that carries a message and a NotificationType, from which it derives a
 * background brush for its display part to bind to. Message and BackgroundBrush raise
 * PropertyChanged when set. The type setter picks a brush for the type, creating it once per type
 * and caching it per instance.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using beltetro.ellaLin.Models.Enums;
using ToastNotifications.Core;

namespace beltetro.ellaLin.Notifications
{
    public class CustomNotification : NotificationBase, INotifyPropertyChanged, INotification
    {
        #region variables

        private NotificationDisplayPart _customDisplayPart;

        private string _message;

        private NotificationType _notificationType;

        /// <summary>
        /// The cache is per instance, so switching back to a type already used reuses its brush
        /// object.
        /// </summary>
        private readonly Dictionary<NotificationType, SolidColorBrush> _brushes = new Dictionary<NotificationType, SolidColorBrush>();

        private SolidColorBrush _backgroundBrush;

        #endregion variables

        #region property

        /// <summary>
        /// Created on first access and then kept, so the display part always refers to this same
        /// object.
        /// </summary>
        public override NotificationDisplayPart DisplayPart => _customDisplayPart ?? (_customDisplayPart = new CustomDisplayPart(this));

        #endregion property

        #region public  

        public CustomNotification(string message,
                                  NotificationType notificationType) : base(message, null)
        {
            Message           = message;
            // Setting the type here also sets the initial BackgroundBrush, because
            // _backgroundBrush is still null.
            NotificationType  = notificationType;
        }

        #endregion public

        #region properties

        public string Message
        {
            get => _message;
            set
            {
                _message = value;
                OnPropertyChanged();
            }
        }

        public NotificationType NotificationType
        {
            get => _notificationType;
            set
            {
                // Assigning the current type is a no-op once a brush has been set; on a fresh
                // instance the default enum value still passes through to set BackgroundBrush.
                if (value == _notificationType && _backgroundBrush != null) return;
                _notificationType = value;

                // GetValueOrDefault returns null for a type not yet cached, which triggers the
                // creation below.
                var brush = _brushes.GetValueOrDefault(_notificationType);

                if (brush == null)
                {
                    // Gray gives RGB 79,79,79 and Warning gives 255,193,7; every other type falls
                    // back to black.
                    brush = _notificationType switch
                    {
                        NotificationType.Gray     => new SolidColorBrush(Color.FromRgb(79, 79, 79)),
                        NotificationType.Warning  => new SolidColorBrush(Color.FromRgb(255, 193, 7)),
                        _                         => new SolidColorBrush(Color.FromRgb(0, 0, 0))
                    };

                    _brushes[_notificationType] = brush;
                }

                BackgroundBrush = brush;
            }
        }

        public SolidColorBrush BackgroundBrush
        {
            get => _backgroundBrush;
            set
            {
                // Assigning the brush already held raises no PropertyChanged.
                if (Equals(value, _backgroundBrush))
                    return;
                _backgroundBrush = value;
                OnPropertyChanged();
            }
        }
        #endregion properties

        #region INotifyPropertyChanged implementation

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
