/*
 * User control that draws a checkbox from a named border and check mark, toggles IsChecked on a
 * left-button press, and takes the border background from application resources for the checked
 * and unchecked states. Every IsChecked change, from a click or a binding, goes through
 * OnIsCheckedChanged, which refreshes the background and the check mark. The border's hover fade
 * runs between a normal brush captured at Loaded and a hover brush looked up by key. The hover
 * brush is re-read whenever a ThemeChangedMessage arrives.
 */
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models.Messages;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace beltetro.ellaLin.Controls
{

    public partial class CustomCheckBox : UserControl
    {
        private const string HoverColorKey = "CheckActiveBgHover";

        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.Register("IsChecked", typeof(bool), typeof(CustomCheckBox),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsCheckedChanged));

        public static readonly DependencyProperty ContentProperty =
            DependencyProperty.Register("Content", typeof(string), typeof(CustomCheckBox), new PropertyMetadata(string.Empty));

        /// <summary>
        /// Both fields are null until OnLoaded. Before then ApplyColorAnimation returns early, so
        /// hover fades and the border reset in UpdateVisualState have no effect.
        /// </summary>
        private SolidColorBrush? _hoverBorderBrush;
        private SolidColorBrush? _normalBorderBrush;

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

        public CustomCheckBox()
        {
            InitializeComponent();

            MouseEnter += OnMouseEnter;
            MouseLeave += OnMouseLeave;
            // The toggle handler is attached to MouseLeftButtonDown, so the state flips on press.
            MouseLeftButtonDown += OnMouseLeftButtonUp;
            Loaded += OnLoaded;

            // This runs before Loaded, so only the check mark visibility takes effect here.
            UpdateVisualState();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control re-enters the visual tree; the guard keeps a
            // single registration. The weak messenger does not keep the control alive.
            if (!WeakReferenceMessenger.Default.IsRegistered<ThemeChangedMessage>(this))
            {
                WeakReferenceMessenger.Default.Register<ThemeChangedMessage>(this, OnThemeChanged);
            }

            // A missing border brush is replaced by a transparent one. This keeps
            // _normalBorderBrush non-null whenever the border brush is a SolidColorBrush, which
            // the animations need.
            CheckboxBorder.BorderBrush = CheckboxBorder.BorderBrush ?? new SolidColorBrush(Colors.Transparent);

            _normalBorderBrush = CheckboxBorder.BorderBrush as SolidColorBrush;
            _hoverBorderBrush = TryFindResource(HoverColorKey) as SolidColorBrush;

            UpdateBackground();
        }

        private void OnThemeChanged(object recipient, ThemeChangedMessage message)
        {
            _hoverBorderBrush = TryFindResource(HoverColorKey) as SolidColorBrush;

            UpdateBackground();
            UpdateVisualState();
        }

        private void UpdateBackground()
        {
            string key = IsChecked ? "CheckActiveBg" : "CheckBg";
            // The lookup goes through Application.Current rather than this control, so only
            // application-level resources count. A missing key leaves the current background in
            // place.
            var brush = Application.Current.TryFindResource(key) as SolidColorBrush;
            if (brush != null)
            {
                CheckboxBorder.Background = brush;
            }
        }

        public void OnMouseEnter(object sender, MouseEventArgs e)
        {
            ApplyColorAnimation(_hoverBorderBrush, _normalBorderBrush, (b) => CheckboxBorder.BorderBrush = b);
        }

        public void OnMouseLeave(object sender, MouseEventArgs e)
        {
            ApplyColorAnimation(_normalBorderBrush, _hoverBorderBrush, (b) => CheckboxBorder.BorderBrush = b);
        }

        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Setting IsChecked already runs OnIsCheckedChanged, so the two calls below repeat
            // that work.
            IsChecked = !IsChecked;
            UpdateBackground();
            UpdateVisualState();
        }

        private static void OnIsCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var customCheckBox = (CustomCheckBox)d;
            customCheckBox.UpdateBackground();
            customCheckBox.UpdateVisualState();
        }

        private void UpdateVisualState()
        {
            if (CheckboxBorder == null || CheckMark == null) return;
            CheckMark.Visibility = IsChecked ? Visibility.Visible : Visibility.Collapsed;

            // Arguments are (target, start): the border is set to a copy of the hover brush and
            // faded back to the normal colour. After each state change the border therefore ends
            // at its normal colour, even while the pointer is over it.
            ApplyColorAnimation(_normalBorderBrush, _hoverBorderBrush, (b) => CheckboxBorder.BorderBrush = b);
        }

        #region Animations

        /// <summary>
        /// Both brushes must exist. The start brush is cloned so the animation runs on a modifiable
        /// copy rather than on the brush held in the field.
        /// </summary>
        private void ApplyColorAnimation(SolidColorBrush? targetBrush, SolidColorBrush? currentBrush, Action<SolidColorBrush> applyBrush)
        {
            if (targetBrush == null || currentBrush == null) return;

            var clonedBrush = currentBrush.Clone();
            applyBrush(clonedBrush);
            AnimateColor(clonedBrush, targetBrush);
        }

        private void AnimateColor(SolidColorBrush currentBrush, SolidColorBrush? targetBrush)
        {
            var colorAnimation = new ColorAnimation
            {
                To = targetBrush?.Color ?? Colors.Transparent,
                Duration = TimeSpan.FromMilliseconds(200)
            };
            currentBrush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
        }

        #endregion
    }
}
