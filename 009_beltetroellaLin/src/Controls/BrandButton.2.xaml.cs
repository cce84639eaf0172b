/*
 * Drives a connect button whose appearance tracks the displayed VPN state received through the
 * weak messenger, with separate looks for connecting, connected and other states. Each state,
 * theme or language message goes through ChangeButtonDesign, which swaps the style of PART_Button.
 * It then runs a moving gradient on PART_GradientBorder, sets a fixed connecting colour, or
 * resyncs the solid background. Hover handlers animate a private clone of the button's background
 * brush between colour resources. The fields _state, _isGradientAnimating and _animatedBrush are
 * shared by all these paths and decide which of them may touch the background.
 */
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Messages;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using VpnManager.Abstracts.Entities;

namespace beltetro.ellaLin.Controls
{
    public partial class BrandButton : UserControl
    {
        /// <summary>
        /// The sequence reads the same forwards and backwards, and StartGradientAnimation adds the
        /// first colour again at offset 1. With repeat spread, each band therefore ends in the
        /// colour the next one starts with.
        /// </summary>
        private static readonly Color[] GradientColors = new[]
        {
            (Color)ColorConverter.ConvertFromString("#E08A3E"),
            (Color)ColorConverter.ConvertFromString("#FA9D52"),
            (Color)ColorConverter.ConvertFromString("#FFB574"),
            (Color)ColorConverter.ConvertFromString("#FFB574"),
            (Color)ColorConverter.ConvertFromString("#FA9D52"),
            (Color)ColorConverter.ConvertFromString("#E08A3E")
        };

        #region Fields
        /// <summary>
        /// True between StartGradientAnimation and StopGradientAnimation. It makes both calls
        /// idempotent and blocks the hover and sync code from repainting the button.
        /// </summary>
        private bool _isGradientAnimating;

        /// <summary>
        /// Kept only so StopGradientAnimation can stop the endless storyboard.
        /// </summary>
        private Storyboard? _gradientStoryboard;
        /// <summary>
        /// Last state received by OnDisplayedVpnStateChanged; the theme and language handlers
        /// redraw from it.
        /// </summary>
        private VpnState _state;

        /// <summary>
        /// Unfrozen copy of the style's background brush. EnsureBrush creates it lazily, and
        /// ResetBackgroundOverride drops it whenever the style or the override changes.
        /// </summary>
        private SolidColorBrush? _animatedBrush;
        #endregion

        public BrandButton()
        {
            InitializeComponent();

            // Each registration is guarded because Register throws for a recipient already
            // registered to that message type.
            if (!WeakReferenceMessenger.Default.IsRegistered<ThemeChangedMessage>(this))
                WeakReferenceMessenger.Default.Register<ThemeChangedMessage>(this, OnThemeChanged);

            if (!WeakReferenceMessenger.Default.IsRegistered<LanguageChangedMessage>(this))
                WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, OnLanguageChanged);

            if (!WeakReferenceMessenger.Default.IsRegistered<DisplayedVpnStateChangedMessage>(this))
                WeakReferenceMessenger.Default.Register<DisplayedVpnStateChangedMessage>(this, OnDisplayedVpnStateChanged);

        }

        #region Dependency Properties

        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(BrandButton));

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register(nameof(CornerRadius), typeof(double), typeof(BrandButton));

        public double CornerRadius
        {
            get => (double)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        public static readonly DependencyProperty CommandParameterProperty =
            DependencyProperty.Register(nameof(CommandParameter), typeof(object), typeof(BrandButton));

        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        public static readonly DependencyProperty CustomWidthProperty =
            DependencyProperty.Register(nameof(CustomWidth), typeof(double?), typeof(BrandButton));

        public double? CustomWidth
        {
            get => (double?)GetValue(CustomWidthProperty);
            set => SetValue(CustomWidthProperty, value);
        }

        public static readonly DependencyProperty CustomHeightProperty =
            DependencyProperty.Register(nameof(CustomHeight), typeof(double?), typeof(BrandButton));

        public double? CustomHeight
        {
            get => (double?)GetValue(CustomHeightProperty);
            set => SetValue(CustomHeightProperty, value);
        }

        /// <summary>
        /// FontSize, FontWeight and IsEnabled are registered again on this class under inherited
        /// names, so these declarations hide the base members. Code holding the control through a
        /// base-class reference reads the base values.
        /// </summary>
        public static readonly DependencyProperty FontSizeProperty =
            DependencyProperty.Register(nameof(FontSize), typeof(double), typeof(BrandButton),
                new PropertyMetadata(16.0));

        public double FontSize
        {
            get => (double)GetValue(FontSizeProperty);
            set => SetValue(FontSizeProperty, value);
        }

        public static readonly DependencyProperty FontWeightProperty =
            DependencyProperty.Register(nameof(FontWeight), typeof(FontWeight), typeof(BrandButton),
                new PropertyMetadata(FontWeights.Medium));

        public FontWeight FontWeight
        {
            get => (FontWeight)GetValue(FontWeightProperty);
            set => SetValue(FontWeightProperty, value);
        }

        public static readonly DependencyProperty ContentProperty =
            DependencyProperty.Register(nameof(Content), typeof(object), typeof(BrandButton));

        public object Content
        {
            get => GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }


        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.Register(nameof(IsEnabled), typeof(bool), typeof(BrandButton),
                new PropertyMetadata(true));

        public bool IsEnabled
        {
            get => (bool)GetValue(IsEnabledProperty);
            set => SetValue(IsEnabledProperty, value);
        }

        #endregion

        #region Event Handlers

        private void Border_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hover colours are skipped while the gradient runs or the state is Connecting, so the
            // connecting visuals are not overwritten.
            if (_isGradientAnimating || _state == VpnState.Connecting) return;

            // Connected uses the disconnect palette; every other state uses the brand palette.
            if (_state == VpnState.Connected)
                AnimateBackgroundTo("DisconnectButtonHoverColor");
            else
                AnimateBackgroundTo("BrandButtonHoverColor");
        }

        private void Border_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_isGradientAnimating || _state == VpnState.Connecting) return;

            if (_state == VpnState.Connected)
                AnimateBackgroundTo("DisconnectButtonBgColor");
            else
                AnimateBackgroundTo("BrandButtonBgColor");
        }

        #endregion

        #region Theme & Language Handlers

        /// <summary>
        /// Rebuilding from _state makes the resource lookups pick up the new theme's values.
        /// </summary>
        private void OnThemeChanged(object recipient, ThemeChangedMessage message)
        {
            ChangeButtonDesign(_state);
        }

        #endregion

        #region Background Animation

        private void AnimateBackgroundTo(string resourceKey)
        {
            // The resource must be a Color, not a Brush. Any other value, or a missing key, leaves
            // the background unchanged.
            if (TryFindResource(resourceKey) is not Color targetColor)
                return;

            EnsureBrush();
            // EnsureBrush leaves the field null when the current background is not a
            // SolidColorBrush; nothing is animated then.
            if (_animatedBrush is null) return;

            var colorAnim = new ColorAnimation
            {
                To = targetColor,
                Duration = TimeSpan.FromMilliseconds(200)
            };

            // With no From, the colour starts at its present animated value, so moving the pointer
            // in and out quickly reverses without a jump. Each transition lasts 200 ms.
            _animatedBrush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnim);
        }

        private void SetBackgroundTo(string resourceKey)
        {
            if (TryFindResource(resourceKey) is not Color color) return;

            EnsureBrush();
            if (_animatedBrush is null) return;

            // An active animation overrides the base value, so the running animation must be
            // removed or the assignment below would not show.
            _animatedBrush.BeginAnimation(SolidColorBrush.ColorProperty, null);
            _animatedBrush.Color = color;
        }

        private void ResetBackgroundOverride()
        {
            _animatedBrush?.BeginAnimation(SolidColorBrush.ColorProperty, null);
            _animatedBrush = null;
            // Clearing the local value lets the current style's Background apply again, and the
            // next EnsureBrush clones that brush.
            PART_Button.ClearValue(BackgroundProperty);
        }

        private void SyncBackgroundForCurrentState()
        {
            if (_isGradientAnimating || _state == VpnState.Connecting) return;

            // Example: Connected with the pointer over the button picks
            // DisconnectButtonHoverColor. Any other state with no hover picks BrandButtonBgColor.
            string key = _state == VpnState.Connected
                ? (PART_Button.IsMouseOver ? "DisconnectButtonHoverColor" : "DisconnectButtonBgColor")
                : (PART_Button.IsMouseOver ? "BrandButtonHoverColor" : "BrandButtonBgColor");

            // The colour is set without animation, so a style change lands on the right colour at
            // once.
            SetBackgroundTo(key);
        }

        private void EnsureBrush()
        {
            if (_animatedBrush is not null) return;

            if (PART_Button.Background is SolidColorBrush existing)
            {
                // The style's brush may be frozen or shared, so a clone is installed as the local
                // Background and animated instead.
                _animatedBrush = existing.Clone();
                PART_Button.Background = _animatedBrush;
            }
        }

        #endregion

        #region VPN State

        private void StateReceived(object? sender, VpnState vpnState)
        {

        }

        private void OnDisplayedVpnStateChanged(object recipient, DisplayedVpnStateChangedMessage message)
        {
            // The state assignment and the redesign run together inside the delegate passed to
            // SynchronizationContextProvider.Run.
            ProviderLocator.SynchronizationContextProvider.Run(() =>
            {
                _state = message.NewState;
                ChangeButtonDesign(_state);
            });
        }

        private void ChangeButtonDesign(VpnState vpnState)
        {
            if (vpnState == VpnState.Connecting)
            {
                // The style is swapped before any background work, so a later
                // ResetBackgroundOverride falls back to this style's Background.
                PART_Button.Style = (Style)FindResource("ConnectingButtonStyle");

                if (Constants.DisplaySingleFrame)
                {
                    // When the gradient is already running, StartGradientAnimation returns early,
                    // so a reset here would clear its Transparent background without setting it
                    // again. The reset therefore happens only on the first start.
                    if (!_isGradientAnimating)
                        ResetBackgroundOverride();
                    StartGradientAnimation();
                }
                else
                {
                    // In the single-colour path, any running gradient is stopped and the override
                    // is rebuilt from the new style before the fixed connecting colour is applied.
                    StopGradientAnimation();
                    ResetBackgroundOverride();
                    SetBackgroundTo("ConnectingStateColor");
                }
                return;
            }

            // StopGradientAnimation does nothing unless the gradient was running, so the reset
            // below is still needed for plain state changes.
            StopGradientAnimation();

            if (vpnState == VpnState.Connected)
                PART_Button.Style = (Style)FindResource("DisconnectButtonStyle");
            else
                PART_Button.Style = (Style)FindResource("ConnectButtonStyle");

            // The reset drops the clone of the previous style's brush. The sync then clones the
            // new style's brush and applies the colour that matches the state and the hover.
            ResetBackgroundOverride();
            SyncBackgroundForCurrentState();
        }

        private void OnLanguageChanged(object recipient, LanguageChangedMessage message)
        {
            // Redraws the current state so lookups use the resources now in effect.
            ChangeButtonDesign(_state);
        }

        #endregion

        #region Gradient Animation

        public void StartGradientAnimation()
        {
            if (_isGradientAnimating) return;
            _isGradientAnimating = true;

            // Repeat spread tiles the gradient beyond the box, so shifting it never leaves an
            // empty edge.
            var linearGradientBrush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0.5),
                EndPoint = new Point(1, 0.5),
                MappingMode = BrushMappingMode.RelativeToBoundingBox,
                SpreadMethod = GradientSpreadMethod.Repeat
            };

            int count = GradientColors.Length;
            // With six colours the stops sit at 0, 0.167, 0.333, 0.5, 0.667 and 0.833. The extra
            // stop at 1 closes the cycle with the first colour.
            for (int i = 0; i < count; i++)
                linearGradientBrush.GradientStops.Add(new GradientStop(GradientColors[i], (double)i / count));

            linearGradientBrush.GradientStops.Add(new GradientStop(GradientColors[0], 1));

            var translateTransform = new TranslateTransform(0, 0);
            linearGradientBrush.RelativeTransform = translateTransform;

            PART_GradientBorder.Background = linearGradientBrush;
            PART_GradientBorder.Visibility = Visibility.Visible;

            // The button gets no fill of its own while the gradient shows. This local value stays
            // until ResetBackgroundOverride clears it.
            PART_Button.Background = Brushes.Transparent;

            // Moving the relative transform from 0 to 1 shifts the pattern by one full box width
            // each second. Because the gradient repeats, the end frame matches the start and the
            // loop looks continuous.
            var animation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(1),
                RepeatBehavior = RepeatBehavior.Forever
            };

            _gradientStoryboard = new Storyboard();
            Storyboard.SetTarget(animation, PART_GradientBorder);
            // The path reaches the TranslateTransform through the border's Background and its
            // RelativeTransform. That is why the brush and transform are installed before Begin.
            Storyboard.SetTargetProperty(animation,
                new PropertyPath("(Border.Background).(Brush.RelativeTransform).(TranslateTransform.X)"));
            _gradientStoryboard.Children.Add(animation);
            _gradientStoryboard.Begin();
        }

        public void StopGradientAnimation()
        {
            if (!_isGradientAnimating) return;
            _isGradientAnimating = false;

            // Stopping the storyboard removes the animated offset. The field is cleared so a later
            // start builds a new storyboard.
            _gradientStoryboard?.Stop();
            _gradientStoryboard = null;

            PART_GradientBorder.Background = null;
            PART_GradientBorder.Visibility = Visibility.Collapsed;

            // This clears the Transparent local background so the style's brush shows again.
            ResetBackgroundOverride();
        }

        #endregion
    }
}
