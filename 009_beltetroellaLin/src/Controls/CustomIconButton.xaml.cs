/*
 * User control wrapping an inner Button, PART_Button, whose style is picked from resources by the
 * Type property and whose background and border colours fade between Color resources.
 * ApplyStyleFromType runs when Type changes, on Loaded and on each ThemeChangedMessage. It swaps
 * the style, drops any animated brushes so the style's own brushes show again, and fades to the
 * disabled colour if the inner button is disabled. The fades work on private copies of the inner
 * button's brushes made by EnsureBrush. These copies stay as local values until the next style
 * swap clears them.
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
    public partial class CustomIconButton : UserControl
    {
        /// <summary>
        /// Each member maps to one style key in ApplyStyleFromType.
        /// </summary>
        public enum ButtonType
        {
            Default = 0,
            Alert = 1
        }

        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(CustomIconButton));

        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register(nameof(CornerRadius), typeof(double), typeof(CustomIconButton));

        public static readonly DependencyProperty CommandParameterProperty =
            DependencyProperty.Register(nameof(CommandParameter), typeof(object), typeof(CustomIconButton));

        public static readonly DependencyProperty TypeProperty =
            DependencyProperty.Register(nameof(Type), typeof(ButtonType),
                typeof(CustomIconButton), new PropertyMetadata(ButtonType.Default, OnTypeChanged));

        public static readonly DependencyProperty CustomWidthProperty =
            DependencyProperty.Register(nameof(CustomWidth), typeof(double?), typeof(CustomIconButton));

        public static readonly DependencyProperty CustomHeightProperty =
            DependencyProperty.Register(nameof(CustomHeight), typeof(double?), typeof(CustomIconButton));

        /// <summary>
        /// FontSize, FontWeight, Content and IsEnabled reuse the names of inherited members and
        /// hide them. Access through a CustomIconButton reference reaches these properties; access
        /// through a base-type reference reaches the inherited ones.
        /// </summary>
        public static readonly DependencyProperty FontSizeProperty =
            DependencyProperty.Register(nameof(FontSize), typeof(double), typeof(CustomIconButton), new PropertyMetadata(16.0));

        public static readonly DependencyProperty FontWeightProperty =
            DependencyProperty.Register(nameof(FontWeight), typeof(FontWeight), typeof(CustomIconButton), new PropertyMetadata(FontWeights.Medium));


        public static readonly DependencyProperty ContentProperty =
            DependencyProperty.Register(nameof(Content), typeof(object), typeof(CustomIconButton));

        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.Register(nameof(IsEnabled), typeof(bool),
                typeof(CustomIconButton),
                new PropertyMetadata(true));

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public double CornerRadius
        {
            get => (double)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        public ButtonType Type
        {
            get => (ButtonType)GetValue(TypeProperty);
            set => SetValue(TypeProperty, value);
        }

        public double? CustomWidth
        {
            get => (double?)GetValue(CustomWidthProperty);
            set => SetValue(CustomWidthProperty, value);
        }

        public double? CustomHeight
        {
            get => (double?)GetValue(CustomHeightProperty);
            set => SetValue(CustomHeightProperty, value);
        }

        public double FontSize
        {
            get => (double)GetValue(FontSizeProperty);
            set => SetValue(FontSizeProperty, value);
        }

        public FontWeight FontWeight
        {
            get => (FontWeight)GetValue(FontWeightProperty);
            set => SetValue(FontWeightProperty, value);
        }


        /// <summary>
        /// These are copies of the inner button's background and border brushes, installed as its
        /// local values by EnsureBrush. Null means the style's own brush is in use.
        /// </summary>
        private SolidColorBrush? _animatedBrush;
        private SolidColorBrush? _borderBrush;

        public Object Content
        {
            get => GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }

        public bool IsEnabled
        {
            get => (bool)GetValue(IsEnabledProperty);
            set => SetValue(IsEnabledProperty, value);
        }

        public CustomIconButton()
        {
            InitializeComponent();
            Loaded += OnLoaded;

            // IsEnabledChanged belongs to the inherited IsEnabled, not to the IsEnabledProperty
            // declared in this class.
            IsEnabledChanged += PartButton_IsEnabledChanged;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ApplyStyleFromType();
            // Loaded may fire more than once; this check keeps one theme registration per control.
            if (!WeakReferenceMessenger.Default.IsRegistered<ThemeChangedMessage>(this))
            {
                WeakReferenceMessenger.Default.Register<ThemeChangedMessage>(this, OnThemeChanged);
            }
        }

        private void OnThemeChanged(object _, ThemeChangedMessage _1)
        {
            ApplyStyleFromType();  
        }

        private static void OnTypeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((CustomIconButton)d).ApplyStyleFromType();
        }

        private void ApplyStyleFromType()
        {
            // The switch has no default arm, so any ButtonType value other than the two named
            // members throws at runtime.
            string key = Type switch
            {
                ButtonType.Default => "DefaultIconButtonStyle",
                ButtonType.Alert => "AlertButtonStyle"
            };

            if (TryFindResource(key) is Style style)
            {
                // The local values are cleared because EnsureBrush's copies would otherwise keep
                // overriding the new style's brushes. Resetting the fields makes the next
                // animation copy the new style's brushes.
                PART_Button.Style = style;
                if (_animatedBrush != null)
                    PART_Button.ClearValue(Control.BackgroundProperty);
                if (_borderBrush != null)
                    PART_Button.ClearValue(Control.BorderBrushProperty);
                _animatedBrush = null;
                _borderBrush = null;
                // The inner button's own IsEnabled is read here, so a disabled look is restored
                // after a style or theme swap.
                if (!PART_Button.IsEnabled)
                    AnimateBackgroundTo("DisabledButtonBgColor");
            }
            else
                throw new InvalidOperationException($"Style '{key}' not found in resources.");
        }

        private void Border_MouseEnter(object sender, MouseEventArgs e)
        {
            if (sender is Button { Style: var style })
            {
                // This is a reference comparison with the resource that ApplyStyleFromType
                // assigned under the same key. Any other style, the alert one included, gets the
                // alert colour. FindResource throws when the key is missing.
                if (style == FindResource("DefaultIconButtonStyle"))
                    AnimateBorderTo("SecondaryButtonBorderHoverColor");
                else
                    AnimateBorderTo("AlertHoverColor");
            }
        }

        private void Border_MouseLeave(object sender, MouseEventArgs e)
        {
            if (sender is Button { Style: var style })
            {
                if (style == FindResource("DefaultIconButtonStyle"))
                    AnimateBorderTo("SecondaryButtonBorderColor");
                else
                    AnimateBorderTo("AlertColor");
            }
        }

        #region Animations

        /// <summary>
        /// The key must resolve to a Color, not a brush. An unknown key or a non-Color value leaves
        /// the background unchanged. No From is set, so the 200 ms fade starts from whatever colour
        /// the copy shows.
        /// </summary>
        private void AnimateBackgroundTo(string resourceKey)
        {
            if (TryFindResource(resourceKey) is Color newColor)
            {
                EnsureBrush();

                var colorAnimation = new ColorAnimation
                {
                    To = newColor,
                    Duration = TimeSpan.FromMilliseconds(200)
                };
                _animatedBrush!.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
            }
        }

        /// <summary>
        /// Same steps as AnimateBackgroundTo, applied to the border copy.
        /// </summary>
        private void AnimateBorderTo(string resourceKey)
        {
            if (TryFindResource(resourceKey) is Color newColor)
            {
                EnsureBrush();

                var colorAnimation = new ColorAnimation
                {
                    To = newColor,
                    Duration = TimeSpan.FromMilliseconds(200)
                };
                _borderBrush!.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
            }
        }

        /// <summary>
        /// Both branches leave the button hit-testable; only the target background colour differs.
        /// </summary>
        private void PartButton_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is Button button)
            {
                if (button.IsEnabled)
                {
                    button.IsHitTestVisible = true;
                    AnimateBackgroundTo("PrimaryButtonBgColor");
                }
                else
                {
                    button.IsHitTestVisible = true;
                    AnimateBackgroundTo("DisabledButtonBgColor");
                }
            }
        }

        /// <summary>
        /// Makes modifiable copies of the style-supplied brushes and installs them as local values
        /// so they can be animated. It returns as soon as a background copy exists, so both copies
        /// are made in the same call. A brush that is not a SolidColorBrush leaves its field null.
        /// </summary>
        private void EnsureBrush()
        {
            if (_animatedBrush != null) return;

            if (PART_Button.Background is SolidColorBrush brush)
            {
                _animatedBrush = brush.Clone();
                PART_Button.Background = _animatedBrush;
            }

            if (PART_Button.BorderBrush is SolidColorBrush second)
            {
                _borderBrush = second.Clone();
                PART_Button.BorderBrush = _borderBrush;
            }
        }

        #endregion
    }
}
