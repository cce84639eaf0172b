/*
 * A WPF user control that restyles its inner button, PART_Button, from the displayed VPN state and
 * the auth state, and redraws on theme, language, VPN-state and auth-state messages from the
 * weak-reference messenger. ChangeButtonDesign is the single entry point: it picks a style from
 * resources, then either starts a moving gradient or sets a solid fill through a cloned
 * SolidColorBrush. Hover handlers animate that clone between normal and hover colors, but do
 * nothing while the gradient runs or the state is Connecting. The handlers share _state,
 * _animatedBrush and _isGradientAnimating, and each style change is followed by
 * ResetBackgroundOverride so the next clone is taken from the new style.
 */
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using VpnManager.Abstracts.Entities;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace beltetro.ellaLin.Controls
{


    public partial class BrandButton : UserControl
    {

        public BrandButton()
        {
            InitializeComponent();

            // WeakReferenceMessenger throws when the same recipient registers twice for one
            // message type, so each registration is guarded; weak references also mean the
            // messenger does not keep this control alive.
            if (!WeakReferenceMessenger.Default.IsRegistered<ThemeChangedMessage>(this))
            {
                WeakReferenceMessenger.Default.Register<ThemeChangedMessage>(this, OnThemeChanged);
            }

            if (!WeakReferenceMessenger.Default.IsRegistered<LanguageChangedMessage>(this))
            {
                WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, OnLanguageChanged);
            }

            if (!WeakReferenceMessenger.Default.IsRegistered<DisplayedVpnStateChangedMessage>(this))
            {
                WeakReferenceMessenger.Default.Register<DisplayedVpnStateChangedMessage>(this, OnDisplayedVpnStateChanged);
            }

            if (!WeakReferenceMessenger.Default.IsRegistered<AuthStateChangedMessage>(this))
            {
                WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(this, OnAuthStateChanged);
            }

            // Applies the design once loaded; until a DisplayedVpnStateChangedMessage arrives,
            // _state holds the enum's zero value.
            Loaded += (_, _) => ChangeButtonDesign(_state);
        }


        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(BrandButton));
        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(nameof(CornerRadius), typeof(double), typeof(BrandButton));
        public double CornerRadius
        {
            get => (double)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register(nameof(CommandParameter), typeof(object), typeof(BrandButton));
        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        /// <summary>
        /// Nullable with no default metadata, so it starts as null.
        /// </summary>
        public static readonly DependencyProperty CustomWidthProperty = DependencyProperty.Register(nameof(CustomWidth), typeof(double?), typeof(BrandButton));
        public double? CustomWidth
        {
            get => (double?)GetValue(CustomWidthProperty);
            set => SetValue(CustomWidthProperty, value);
        }

        public static readonly DependencyProperty CustomHeightProperty = DependencyProperty.Register(nameof(CustomHeight), typeof(double?), typeof(BrandButton));
        public double? CustomHeight
        {
            get => (double?)GetValue(CustomHeightProperty);
            set => SetValue(CustomHeightProperty, value);
        }

        /// <summary>
        /// Registered on BrandButton with its own default of 16, as a property separate from the
        /// inherited Control.FontSize.
        /// </summary>
        public static readonly DependencyProperty FontSizeProperty = DependencyProperty.Register(nameof(FontSize), typeof(double), typeof(BrandButton), new PropertyMetadata(16.0));
        public double FontSize
        {
            get => (double)GetValue(FontSizeProperty);
            set => SetValue(FontSizeProperty, value);
        }

        public static readonly DependencyProperty FontWeightProperty = DependencyProperty.Register(nameof(FontWeight), typeof(FontWeight), typeof(BrandButton), new PropertyMetadata(FontWeights.Medium));
        public FontWeight FontWeight
        {
            get => (FontWeight)GetValue(FontWeightProperty);
            set => SetValue(FontWeightProperty, value);
        }

        public static readonly DependencyProperty ContentProperty = DependencyProperty.Register(nameof(Content), typeof(object), typeof(BrandButton));
        public object Content
        {
            get => GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }

        /// <summary>
        /// Registered under the name "IsEnabled" on BrandButton, so setting this property does not
        /// by itself change UIElement.IsEnabled.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.Register("IsEnabled", typeof(bool), typeof(BrandButton), new PropertyMetadata(true));
        public bool IsEnabled
        {
            get => (bool)GetValue(IsEnabledProperty);
            set => SetValue(IsEnabledProperty, value);
        }

        /// <summary>
        /// Local clone of the style's SolidColorBrush, assigned as PART_Button.Background;
        /// animating a clone leaves the style's shared brush untouched and works even if that brush
        /// is frozen.
        /// </summary>
        private SolidColorBrush _animatedBrush;
        /// <summary>
        /// Kept so StopGradientAnimation can stop the same storyboard it started.
        /// </summary>
        private Storyboard _gradientStoryboard;
        /// <summary>
        /// Makes Start/StopGradientAnimation run at most once per cycle and blocks the hover and
        /// sync handlers while the gradient shows.
        /// </summary>
        private bool _isGradientAnimating;

        /// <summary>
        /// The "Activate" tag is checked before _state, so a logged-out user sees activate colors
        /// even if the VPN state is Connected.
        /// </summary>
        private void Border_MouseEnter(object sender, MouseEventArgs e)
        {
            if (_isGradientAnimating || _state == VpnState.Connecting) return;

            var tag = PART_Button.Tag as string;
            if (tag == "Activate")
                AnimateBackgroundTo("ActivateButtonHoverColor");
            else if (_state == VpnState.Connected)
                AnimateBackgroundTo("DisconnectButtonHoverColor");
            else
                AnimateBackgroundTo("BrandButtonHoverColor");
        }

        /// <summary>
        /// Mirrors Border_MouseEnter, returning to the non-hover color of the same three cases.
        /// </summary>
        private void Border_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_isGradientAnimating || _state == VpnState.Connecting) return;

            var tag = PART_Button.Tag as string;
            if (tag == "Activate")
                AnimateBackgroundTo("ActivateButtonBgColor");
            else if (_state == VpnState.Connected)
                AnimateBackgroundTo("DisconnectButtonBgColor");
            else
                AnimateBackgroundTo("BrandButtonBgColor");
        }

        private void OnThemeChanged(object recipient, ThemeChangedMessage message)
        {
            ChangeButtonDesign(_state);
        }

        /// <summary>
        /// The resource must be a Color, not a brush; any other value or a missing key makes this a
        /// silent no-op.
        /// </summary>
        private void AnimateBackgroundTo(string resourceKey)
        {
            if (TryFindResource(resourceKey) is not Color targetColor) return;

            EnsureBrush();
            if (_animatedBrush == null) return;

            // No From is set, so the animation starts from the current animated color and a quick
            // leave reverses smoothly from wherever the enter animation was.
            var animation = new ColorAnimation
            {
                To = targetColor,
                Duration = TimeSpan.FromMilliseconds(200)
            };
            _animatedBrush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
        }

        /// <summary>
        /// Sets a color at once, with no transition, for state changes rather than hover.
        /// </summary>
        private void SetBackgroundTo(string resourceKey)
        {
            if (TryFindResource(resourceKey) is not Color targetColor) return;

            EnsureBrush();
            if (_animatedBrush == null) return;

            // A running animation outranks the base value, so it is removed first; otherwise the
            // assignment below would not be visible.
            _animatedBrush.BeginAnimation(SolidColorBrush.ColorProperty, null);
            _animatedBrush.Color = targetColor;
        }

        /// <summary>
        /// Drops the clone and the local Background so the style's Background applies again; the
        /// next EnsureBrush then clones from whichever style is current.
        /// </summary>
        private void ResetBackgroundOverride()
        {
            _animatedBrush?.BeginAnimation(SolidColorBrush.ColorProperty, null);
            _animatedBrush = null;
            PART_Button.ClearValue(BackgroundProperty);
        }

        /// <summary>
        /// Uses the same color keys as the hover handlers but reads IsMouseOver, so a state change
        /// while the pointer is on the button shows the hover color at once. For example, turning
        /// Connected under the pointer gives DisconnectButtonHoverColor.
        /// </summary>
        private void SyncBackgroundForCurrentState()
        {
            if (_isGradientAnimating || _state == VpnState.Connecting) return;

            var tag = PART_Button.Tag as string;
            if (tag == "Activate")
            {
                var key = PART_Button.IsMouseOver ? "ActivateButtonHoverColor" : "ActivateButtonBgColor";
                SetBackgroundTo(key);
                return;
            }

            var resourceKey = _state == VpnState.Connected
                ? (PART_Button.IsMouseOver ? "DisconnectButtonHoverColor" : "DisconnectButtonBgColor")
                : (PART_Button.IsMouseOver ? "BrandButtonHoverColor" : "BrandButtonBgColor");
            SetBackgroundTo(resourceKey);
        }

        /// <summary>
        /// Lazily creates the clone; when the background is null or not a SolidColorBrush,
        /// _animatedBrush stays null and the callers return without changing anything.
        /// </summary>
        private void EnsureBrush()
        {
            if (_animatedBrush != null) return;

            if (PART_Button.Background is not SolidColorBrush currentBrush) return;

            _animatedBrush = currentBrush.Clone();
            PART_Button.Background = _animatedBrush;
        }

        /// <summary>
        /// The _state write and the redesign are done in one delegate passed to
        /// SynchronizationContextProvider.Run, so both happen together in the context it runs them
        /// in.
        /// </summary>
        private void OnDisplayedVpnStateChanged(object recipient, DisplayedVpnStateChangedMessage message)
        {
            ProviderLocator.SynchronizationContextProvider
                .Run(() => { _state = message.NewState; ChangeButtonDesign(_state); });
        }

        /// <summary>
        /// Auth state only changes which design applies; _state is left as is.
        /// </summary>
        private void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
        {
            ProviderLocator.SynchronizationContextProvider
                .Run(() => ChangeButtonDesign(_state));
        }

        /// <summary>
        /// Last displayed VPN state, read by the hover, sync and redesign paths.
        /// </summary>
        private VpnState _state;
        private void ChangeButtonDesign(VpnState vpnState)
        {
            // Connecting is handled before the auth check, so the connecting look shows even when
            // the user is logged out.
            if (vpnState == VpnState.Connecting)
            {
                PART_Button.Style = (Style)FindResource("ConnectingButtonStyle");

                if (Constants.DisplaySingleFrame)
                {
                    // Clearing _animatedBrush first means the brush clone is rebuilt from the
                    // style once the gradient stops. StartGradientAnimation returns early if it is
                    // already running, so repeated Connecting messages do not restart it, and the
                    // transparent background it set is kept.
                    if (!_isGradientAnimating)
                        ResetBackgroundOverride();
                    StartGradientAnimation();
                }
                else
                {
                    StopGradientAnimation();
                    ResetBackgroundOverride();
                    SetBackgroundTo("ConnectingStateColor");
                }

                return;
            }

            // Leaving Connecting ends the gradient; StopGradientAnimation also clears the
            // background override.
            StopGradientAnimation();

            // Invalid or missing login overrides the VPN state: the button becomes the activate
            // button with no border.
            if (ServiceLocator.AuthService.State is AuthState.Invalid or AuthState.NotLoggedIn)
            {
                PART_Button.Style = (Style)FindResource("ConnectButtonStyle");
                PART_Button.Tag = "Activate";
                // Border values are set locally here and cleared further down, so the style's
                // border returns once the user is logged in.
                PART_Button.BorderThickness = new Thickness(0);
                PART_Button.BorderBrush = Brushes.Transparent;
                ResetBackgroundOverride();
                SetBackgroundTo("ActivateButtonBgColor");
                return;
            }

            // Clearing the tag lets the hover and sync paths fall through to the state-based
            // colors.
            PART_Button.Tag = null;
            PART_Button.ClearValue(BorderThicknessProperty);
            PART_Button.ClearValue(BorderBrushProperty);
            if (vpnState == VpnState.Connected)
            {
                PART_Button.Style = (Style)FindResource("DisconnectButtonStyle");
            }
            else
            {
                PART_Button.Style = (Style)FindResource("ConnectButtonStyle");
            }

            // Reset comes before sync so the clone is taken from the style just set, not from the
            // previous one.
            ResetBackgroundOverride();
            SyncBackgroundForCurrentState();
        }

        /// <summary>
        /// Re-runs the same redesign as a theme change, keeping the current state.
        /// </summary>
        private void OnLanguageChanged(object recipient, LanguageChangedMessage message)
        {
            ChangeButtonDesign(_state);
        }

        /// <summary>
        /// Запускает анимацию градиента на фоне кнопки
        /// </summary>
        public void StartGradientAnimation()
        {
            // Guards against a second storyboard; repeated calls keep the one already running.
            if (_isGradientAnimating)
                return;

            _isGradientAnimating = true;

            var gradientBrush = new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0.5),
                EndPoint = new System.Windows.Point(1, 0.5),
                MappingMode = BrushMappingMode.RelativeToBoundingBox,
                SpreadMethod = GradientSpreadMethod.Repeat
            };

            // With six colors the stops fall at 0, 1/6, 2/6, 3/6, 4/6 and 5/6, and the first color
            // is repeated at 1.0 so the two ends of one period match.
            int count = GradientColors.Length;
            for (int i = 0; i < count; i++)
            {
                gradientBrush.GradientStops.Add(new GradientStop(GradientColors[i], (double)i / count));
            }
            gradientBrush.GradientStops.Add(new GradientStop(GradientColors[0], 1.0));

            // RelativeTransform works in bounding-box units, so X going from 0 to 1 shifts the
            // gradient by exactly one width; with Repeat spread and matching ends, each one-second
            // loop joins seamlessly.
            var translateTransform = new TranslateTransform(0, 0);
            gradientBrush.RelativeTransform = translateTransform;

            PART_GradientBorder.Background = gradientBrush;
            PART_GradientBorder.Visibility = Visibility.Visible;

            // Makes the button's own fill transparent so it does not cover the gradient border.
            PART_Button.Background = Brushes.Transparent;

            var animation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(1),
                RepeatBehavior = RepeatBehavior.Forever
            };

            _gradientStoryboard = new Storyboard();
            // The property path reaches through the border's Background to the new brush's
            // TranslateTransform.X, which the storyboard animates.
            Storyboard.SetTarget(animation, PART_GradientBorder);
            Storyboard.SetTargetProperty(animation,
                new PropertyPath("(Border.Background).(Brush.RelativeTransform).(TranslateTransform.X)"));
            _gradientStoryboard.Children.Add(animation);

            _gradientStoryboard.Begin();
        }

        /// <summary>
        /// Останавливает анимацию градиента и возвращает базовый цвет кнопки
        /// </summary>
        public void StopGradientAnimation()
        {
            if (!_isGradientAnimating)
                return;

            _isGradientAnimating = false;

            // Stopping the storyboard removes its animated value before the brush is detached from
            // the border.
            _gradientStoryboard?.Stop();
            _gradientStoryboard = null;

            PART_GradientBorder.Background = null;
            PART_GradientBorder.Visibility = Visibility.Collapsed;

            // Removes the transparent fill set by StartGradientAnimation so the style background
            // returns and the next EnsureBrush clones from it.
            ResetBackgroundOverride();
        }

        /// <summary>
        /// Symmetric list: first and last colors are equal, as are the middle two, so each period
        /// of the gradient rises and falls back to its start.
        /// </summary>
        private static readonly System.Windows.Media.Color[] GradientColors =
        [
            (Color)ColorConverter.ConvertFromString("#E08A3E"),
            (Color)ColorConverter.ConvertFromString("#FA9D52"),
            (Color)ColorConverter.ConvertFromString("#FFB574"),
            (Color)ColorConverter.ConvertFromString("#FFB574"),
            (Color)ColorConverter.ConvertFromString("#FA9D52"),
            (Color)ColorConverter.ConvertFromString("#E08A3E")
        ];
    }
}
