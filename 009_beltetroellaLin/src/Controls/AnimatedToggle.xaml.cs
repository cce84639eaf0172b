/*
 * A switch-style toggle whose IsChecked binds two-way by default and flips on a left click, Space
 * or Enter while the control is enabled. Every change to IsChecked, whatever its source, passes
 * through OnIsCheckedChanged. That handler slides the knob, animates the track colour, resets the
 * brushes from the "CheckBg" and "CheckActiveBg" resources and informs UI Automation. A
 * ThemeChangedMessage received through WeakReferenceMessenger makes the control reread its
 * resources. AnimatedToggleAutomationPeer presents the control as a checkbox that supports the
 * Toggle pattern, so assistive tools can read its state and flip it.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace beltetro.ellaLin.Controls
{
    /// <summary>
    /// Interaction logic for AnimatedToggle.xaml
    /// </summary>
    public partial class AnimatedToggle : UserControl
    {
        /// <summary>
        /// The default value is false, and the change callback runs only when the value actually
        /// changes.
        /// </summary>
        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.Register(
                nameof(IsChecked),
                typeof(bool),
                typeof(AnimatedToggle),
                new FrameworkPropertyMetadata(
                    false,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnIsCheckedChanged));

        public static readonly DependencyProperty ContentProperty =
            DependencyProperty.Register(
                nameof(Content),
                typeof(string),
                typeof(AnimatedToggle),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty BackgroundBrushProperty =
            DependencyProperty.Register(
                nameof(BackgroundBrush),
                typeof(Brush),
                typeof(AnimatedToggle),
                new PropertyMetadata(null));

        public AnimatedToggle()
        {
            InitializeComponent();
            // Places the knob directly, without animation, because the change callback has not run
            // for the initial value.
            EllipseTranslateTransform.X = IsChecked ? 20 : 0;

            // The control must be focusable and a tab stop, otherwise it never receives the Space
            // and Enter keys handled in OnKeyDown.
            Focusable = true;
            IsTabStop = true;
            MouseLeftButtonDown += AnimatedToggle_MouseLeftButtonDown;
            KeyDown += OnKeyDown;

            UpdateBrushes();

            // WeakReferenceMessenger throws if the same recipient registers twice for a message
            // type. The weak reference also means the subscription does not keep the control
            // alive.
            if (!WeakReferenceMessenger.Default.IsRegistered<ThemeChangedMessage>(this))
            {
                WeakReferenceMessenger.Default.Register<ThemeChangedMessage>(this, OnThemeChanged);
            }
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (!IsEnabled)
            {
                return;
            }

            // Marking the key handled stops it from bubbling up to parent elements after the
            // toggle.
            if (e.Key is Key.Space or Key.Enter)
            {
                IsChecked = !IsChecked;
                e.Handled = true;
            }
        }

        public bool IsChecked
        {
            get => (bool)GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        public string Content
        {
            get => (string)GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }

        public Brush BackgroundBrush
        {
            get => (Brush)GetValue(BackgroundBrushProperty);
            set => SetValue(BackgroundBrushProperty, value);
        }

        private void OnThemeChanged(object recipient, ThemeChangedMessage message)
        {
            // Rereads the knob and track brushes from the resources that are active after the
            // theme switch.
            Circle.Fill = (Brush)FindResource("ContentItem");
            UpdateBrushes();
        }

        private static void OnIsCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is AnimatedToggle toggle)
            {
                // UpdateVisual starts the slide and the colour animation. UpdateBrushes then
                // assigns the state's resource brush to CheckBorder and to BackgroundBrush.
                toggle.UpdateVisual((bool)e.NewValue);
                toggle.UpdateBrushes();
                
                // FromElement returns a peer only if automation has already created one. When no
                // client has asked for a peer, no toggle event is raised.
                if (UIElementAutomationPeer.FromElement(toggle) is AnimatedToggleAutomationPeer peer)
                {
                    // Both the old and the new value are passed, so clients get the ToggleState
                    // transition, for example Off to On.
                    peer.RaiseToggleChanged((bool)e.OldValue, (bool)e.NewValue);
                }
            }
        }

        private void AnimatedToggle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsEnabled)
            {
                return;
            }
            // Same rule as the keyboard path: toggle only while enabled, then mark the event
            // handled.
            IsChecked = !IsChecked;
            e.Handled = true;
        }

        private void UpdateVisual(bool newState)
        {
            // The knob travels 16 px to the right when checked and returns to 0 when unchecked.
            var animationX = new DoubleAnimation
            {
                To = newState ? 16 : 0,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };

            EllipseTranslateTransform.BeginAnimation(
                TranslateTransform.XProperty,
                animationX
            );

            // The animation starts from the current colour when BackgroundBrush is a
            // SolidColorBrush. Otherwise, for example when it is null or a gradient, it starts
            // from the colour of "CheckBg". Both resources are cast as SolidColorBrush.
            Color fromColor = (BackgroundBrush as SolidColorBrush)?.Color ?? ((SolidColorBrush)FindResource("CheckBg")).Color;
            Color toColor = ((SolidColorBrush)FindResource(newState ? "CheckActiveBg" : "CheckBg")).Color;

            var colorAnim = new ColorAnimation
            {
                From = fromColor,
                To = toColor,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };

            // A new brush is built on each change and animated. Brushes taken from resources may
            // be frozen, and a frozen brush cannot be animated.
            var backgroundBrush = new SolidColorBrush(fromColor);
            backgroundBrush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnim);

            BackgroundBrush = backgroundBrush;
        }

        private void UpdateBrushes()
        {
            // The border background and BackgroundBrush get the same brush: "CheckActiveBg" when
            // checked and "CheckBg" otherwise.
            CheckBorder.Background = IsChecked
                ? (Brush)FindResource("CheckActiveBg")
                : (Brush)FindResource("CheckBg");
            BackgroundBrush = IsChecked
                ? (Brush)FindResource("CheckActiveBg")
                : (Brush)FindResource("CheckBg");
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new AnimatedToggleAutomationPeer(this);
        }
    }

    /// <summary>
    /// Gives UI Automation clients a view of an AnimatedToggle and lets them flip it through
    /// IToggleProvider.
    /// </summary>
    public class AnimatedToggleAutomationPeer : FrameworkElementAutomationPeer, IToggleProvider
    {
        private readonly AnimatedToggle _owner;

        public AnimatedToggleAutomationPeer(AnimatedToggle owner) : base(owner)
        {
            _owner = owner;
        }

        protected override AutomationControlType GetAutomationControlTypeCore()
        {
            // Reported as a CheckBox, so screen readers announce a two-state control.
            return AutomationControlType.CheckBox;
        }

        protected override string GetClassNameCore()
        {
            return "AnimatedToggle";
        }

        protected override string GetNameCore()
        {
            // A non-empty Content becomes the accessible name; otherwise the base lookup is used,
            // for example an AutomationProperties.Name set on the control.
            if (!string.IsNullOrEmpty(_owner.Content))
                return _owner.Content;
            return base.GetNameCore();
        }

        public override object GetPattern(PatternInterface patternInterface)
        {
            // The peer itself serves the Toggle pattern, which gives clients ToggleState and
            // Toggle.
            if (patternInterface == PatternInterface.Toggle)
                return this;
            return base.GetPattern(patternInterface);
        }

        /// <summary>
        /// Only On and Off are reported; the control has no indeterminate state.
        /// </summary>
        public ToggleState ToggleState => _owner.IsChecked ? ToggleState.On : ToggleState.Off;

        public void Toggle()
        {
            // A disabled control ignores Toggle. When it is enabled, setting IsChecked goes
            // through OnIsCheckedChanged, which raises the automation event.
            if (_owner.IsEnabled)
                _owner.IsChecked = !_owner.IsChecked;
        }

        public void RaiseToggleChanged(bool oldValue, bool newValue)
        {
            // Converts the two booleans to ToggleState values before raising the property-changed
            // event.
            RaisePropertyChangedEvent(
                TogglePatternIdentifiers.ToggleStateProperty,
                oldValue ? ToggleState.On : ToggleState.Off,
                newValue ? ToggleState.On : ToggleState.Off);
        }
    }
}
