/*
 * Button that moves its Background, BorderBrush and Foreground between caller-supplied brushes
 * using short colour animations. While the button is enabled, mouse enter and leave move
 * Background and BorderBrush between the Default and Hover brushes. A change of IsEnabled, or of
 * any of the four Default or Disabled background and foreground brushes, moves Background and
 * Foreground between the Default and Disabled brushes. Each move goes through ApplyColorAnimation,
 * which assigns a fresh copy of the starting brush and animates that copy's Color, so the brushes
 * stored in the properties are not animated by this code.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Input;

namespace beltetro.ellaLin.Controls
{
    public class ButtonWithAnimations : Button
    {
        #region Dependency Properties

        public static readonly DependencyProperty HoverBackgroundProperty =
            DependencyProperty.Register("HoverBackground", typeof(SolidColorBrush), typeof(ButtonWithAnimations), new PropertyMetadata(null));

        public static readonly DependencyProperty HoverBorderBrushProperty =
            DependencyProperty.Register("HoverBorderBrush", typeof(SolidColorBrush), typeof(ButtonWithAnimations), new PropertyMetadata(null));

        /// <summary>
        /// The four brushes registered with OnEnabledBrushChanged re-run the enabled/disabled
        /// transition whenever one of them is set, including each value given in XAML.
        /// HoverBackground, HoverBorderBrush and DefaultBorderBrush have no callback, so they only
        /// take effect on the next mouse enter or leave.
        /// </summary>
        public static readonly DependencyProperty DisabledBackgroundProperty =
            DependencyProperty.Register("DisabledBackground", typeof(SolidColorBrush), typeof(ButtonWithAnimations), new PropertyMetadata(null, OnEnabledBrushChanged));

        public static readonly DependencyProperty DisabledForegroundProperty =
            DependencyProperty.Register("DisabledForeground", typeof(SolidColorBrush), typeof(ButtonWithAnimations), new PropertyMetadata(null, OnEnabledBrushChanged));

        public static readonly DependencyProperty DefaultBackgroundProperty =
            DependencyProperty.Register("DefaultBackground", typeof(SolidColorBrush), typeof(ButtonWithAnimations), new PropertyMetadata(null, OnEnabledBrushChanged));

        public static readonly DependencyProperty DefaultForegroundProperty =
            DependencyProperty.Register("DefaultForeground", typeof(SolidColorBrush), typeof(ButtonWithAnimations), new PropertyMetadata(null, OnEnabledBrushChanged));

        public static readonly DependencyProperty DefaultBorderBrushProperty =
            DependencyProperty.Register("DefaultBorderBrush", typeof(SolidColorBrush), typeof(ButtonWithAnimations), new PropertyMetadata(null));

        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(ButtonWithAnimations), new PropertyMetadata(new CornerRadius(0)));

        #endregion

        #region Public Properties

        public CornerRadius CornerRadius
        {
            get => (CornerRadius)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        public SolidColorBrush DefaultBorderBrush
        {
            get => (SolidColorBrush)GetValue(DefaultBorderBrushProperty);
            set => SetValue(DefaultBorderBrushProperty, value);
        }

        public SolidColorBrush DefaultForeground
        {
            get => (SolidColorBrush)GetValue(DefaultForegroundProperty);
            set => SetValue(DefaultForegroundProperty, value);
        }

        public SolidColorBrush DefaultBackground
        {
            get => (SolidColorBrush)GetValue(DefaultBackgroundProperty);
            set => SetValue(DefaultBackgroundProperty, value);
        }

        public SolidColorBrush DisabledForeground
        {
            get => (SolidColorBrush)GetValue(DisabledForegroundProperty);
            set => SetValue(DisabledForegroundProperty, value);
        }

        public SolidColorBrush DisabledBackground
        {
            get => (SolidColorBrush)GetValue(DisabledBackgroundProperty);
            set => SetValue(DisabledBackgroundProperty, value);
        }

        public SolidColorBrush HoverBorderBrush
        {
            get => (SolidColorBrush)GetValue(HoverBorderBrushProperty);
            set => SetValue(HoverBorderBrushProperty, value);
        }

        public SolidColorBrush HoverBackground
        {
            get => (SolidColorBrush)GetValue(HoverBackgroundProperty);
            set => SetValue(HoverBackgroundProperty, value);
        }

        #endregion

        /// <summary>
        /// IsEnabledChanged fires only on an actual change of IsEnabled. Brushes set while the
        /// button keeps its initial state are applied through OnEnabledBrushChanged instead.
        /// </summary>
        public ButtonWithAnimations()
        {
            this.IsEnabledChanged += OnIsEnabledChanged;
        }

        #region Mouse Events

        /// <summary>
        /// The fade always starts from DefaultBackground and DefaultBorderBrush, not from the
        /// colour currently shown. Leaving and re-entering mid-animation therefore restarts the
        /// fade from the default colour.
        /// </summary>
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);

            if (IsEnabled)
            {
                ApplyColorAnimation(HoverBackground, DefaultBackground, (brush) => Background = brush);
                ApplyColorAnimation(HoverBorderBrush, DefaultBorderBrush, (brush) => BorderBrush = brush);
            }
        }

        /// <summary>
        /// This is the mirror of OnMouseEnter: it starts from the Hover brushes and fades to the
        /// Default ones. When a Hover brush is null nothing is assigned, because
        /// ApplyColorAnimation needs a starting brush.
        /// </summary>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);

            if (IsEnabled)
            {
                ApplyColorAnimation(DefaultBackground, HoverBackground, (brush) => Background = brush);
                ApplyColorAnimation(DefaultBorderBrush, HoverBorderBrush, (brush) => BorderBrush = brush);
            }
        }

        #endregion

        #region Animations

        private void OnIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ChangeEnabledBrush();
        }

        /// <summary>
        /// Arguments are (target, start). When enabled, Background and Foreground start at the
        /// Disabled colours and fade to the Default ones; when disabled, they go the other way. For
        /// example, with the button enabled and DisabledBackground null, ApplyColorAnimation
        /// returns before assigning anything, so Background keeps its previous value.
        /// </summary>
        private void ChangeEnabledBrush()
        {
            if (IsEnabled)
            {
                ApplyColorAnimation(DefaultBackground, DisabledBackground, (brush) => Background = brush);
                ApplyColorAnimation(DefaultForeground, DisabledForeground, (brush) => Foreground = brush);
            }
            else
            {
                ApplyColorAnimation(DisabledBackground, DefaultBackground, (brush) => Background = brush);
                ApplyColorAnimation(DisabledForeground, DefaultForeground, (brush) => Foreground = brush);
            }
        }

        /// <summary>
        /// Assigns a copy of currentBrush through applyBrush, then fades that copy to targetBrush's
        /// colour. A null start brush means nothing is assigned. A null target falls back to the
        /// start brush, which assigns it with no visible colour change. CloneCurrentValue gives an
        /// unfrozen copy holding the start brush's current colour, so BeginAnimation can run even
        /// when the stored brush is frozen.
        /// </summary>
        private void ApplyColorAnimation(SolidColorBrush? targetBrush, SolidColorBrush? currentBrush, Action<SolidColorBrush> applyBrush)
        {
            if (currentBrush == null) return;
            if (targetBrush == null) targetBrush = currentBrush;

            var brush = currentBrush.CloneCurrentValue();
            applyBrush(brush);
            AnimateColor(brush, targetBrush);
        }

        /// <summary>
        /// No From is set, so the 200 ms animation runs from the copy's present colour. The
        /// Transparent fallback only applies to a null target, which ApplyColorAnimation has
        /// already replaced.
        /// </summary>
        private void AnimateColor(SolidColorBrush currentBrush, SolidColorBrush targetBrush)
        {
            var colorAnimation = new ColorAnimation
            {
                To = targetBrush?.Color ?? Colors.Transparent,
                Duration = TimeSpan.FromMilliseconds(200)
            };
            currentBrush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
        }

        #endregion

        /// <summary>
        /// Static callback shared by the four Default and Disabled background and foreground
        /// properties. It re-runs the transition for the button's current IsEnabled value.
        /// </summary>
        private static void OnEnabledBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ButtonWithAnimations button) button.ChangeEnabledBrush();
        }
    }
}
