/*
 * A WPF button that fades its background, border and foreground colors over 200 ms instead of
 * switching them, and builds a richer accessible name. Mouse enter and leave, changes to IsEnabled
 * or IsAvailable, and changes to the default or disabled brushes all end in ApplyColorAnimation.
 * That method puts a modifiable copy of a starting brush on the control and animates it toward a
 * target brush. IsAvailable works as a second enable flag: together with IsEnabled it decides
 * hover behaviour, hit testing and which colors are used. The nested automation peer builds the UI
 * Automation name from the content, an optional UnavailableName and a status label/value pair.
 * Changing the status tells automation clients that the name changed.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace beltetro.ellaLin.Controls;

public class ButtonWithAnimations : Button
{

    /// <summary>
    /// The hover brushes have no change callback, and neither does DefaultBorderBrush, so new
    /// values only show on the next mouse enter or leave.
    /// </summary>
    public static readonly DependencyProperty HoverBackgroundProperty = DependencyProperty.Register(nameof(HoverBackground), typeof(SolidColorBrush), typeof(ButtonWithAnimations), new PropertyMetadata());
    public static readonly DependencyProperty HoverBorderBrushProperty = DependencyProperty.Register(nameof(HoverBorderBrush), typeof(SolidColorBrush), typeof(ButtonWithAnimations), new PropertyMetadata());
    /// <summary>
    /// The default and disabled background and foreground brushes re-run ChangeEnabledBrush when
    /// they change, so restyling takes effect at once in whichever state the button is in.
    /// </summary>
    public static readonly DependencyProperty DisabledBackgroundProperty = DependencyProperty.Register(nameof(DisabledBackground), typeof(SolidColorBrush), typeof(ButtonWithAnimations), new PropertyMetadata(null, OnEnabledBrushChanged));
    public static readonly DependencyProperty DisabledForegroundProperty = DependencyProperty.Register(nameof(DisabledForeground), typeof(SolidColorBrush), typeof(ButtonWithAnimations), new PropertyMetadata(null, OnEnabledBrushChanged));
    public static readonly DependencyProperty DefaultBackgroundProperty = DependencyProperty.Register(nameof(DefaultBackground), typeof(SolidColorBrush), typeof(ButtonWithAnimations), new PropertyMetadata(null, OnEnabledBrushChanged));
    public static readonly DependencyProperty DefaultForegroundProperty = DependencyProperty.Register(nameof(DefaultForeground), typeof(SolidColorBrush), typeof(ButtonWithAnimations), new PropertyMetadata(null, OnEnabledBrushChanged));
    public static readonly DependencyProperty DefaultBorderBrushProperty = DependencyProperty.Register(nameof(DefaultBorderBrush), typeof(SolidColorBrush), typeof(ButtonWithAnimations), new PropertyMetadata(null));
    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(ButtonWithAnimations), new PropertyMetadata(new CornerRadius(0)));

    /// <summary>
    /// Defaults to true; setting it false gives the disabled colors and blocks mouse input while
    /// IsEnabled itself stays as it was.
    /// </summary>
    public static readonly DependencyProperty IsAvailableProperty = DependencyProperty.Register(nameof(IsAvailable), typeof(bool), typeof(ButtonWithAnimations), new PropertyMetadata(true, OnIsAvailableChanged));
    public static readonly DependencyProperty UnavailableNameProperty = DependencyProperty.Register(nameof(UnavailableName), typeof(string), typeof(ButtonWithAnimations), new PropertyMetadata(null));

    /// <summary>
    /// Changing either status string raises a name-changed automation event, so screen readers pick
    /// up the new composed name.
    /// </summary>
    public static readonly DependencyProperty StatusLabelProperty = DependencyProperty.Register(nameof(StatusLabel), typeof(string), typeof(ButtonWithAnimations), new PropertyMetadata(null, OnStatusChanged));
    public static readonly DependencyProperty StatusValueProperty = DependencyProperty.Register(nameof(StatusValue), typeof(string), typeof(ButtonWithAnimations), new PropertyMetadata(null, OnStatusChanged));
    public ButtonWithAnimations()
    {
        // IsEnabled belongs to the base class and has no callback here, so this event is how
        // enabling or disabling recolors the button and updates hit testing.
        IsEnabledChanged += OnIsEnabledChanged;

    }

    public bool IsAvailable
    {
        get { return (bool)GetValue(IsAvailableProperty); }
        set { SetValue(IsAvailableProperty, value); }
    }

    public string UnavailableName
    {
        get { return (string)GetValue(UnavailableNameProperty); }
        set { SetValue(UnavailableNameProperty, value); }
    }

    public string? StatusLabel
    {
        get { return (string?)GetValue(StatusLabelProperty); }
        set { SetValue(StatusLabelProperty, value); }
    }

    public string? StatusValue
    {
        get { return (string?)GetValue(StatusValueProperty); }
        set { SetValue(StatusValueProperty, value); }
    }

    /// <summary>
    /// Returns an empty string whenever StatusValue is null or empty, even if a label is set;
    /// otherwise label and value are joined by a space, e.g. "Battery" and "80%" give "Battery
    /// 80%", and "80%" alone gives "80%".
    /// </summary>
    internal string ComposeStatus()
    {
        if (string.IsNullOrEmpty(StatusValue))
        {
            return string.Empty;
        }

        if (!string.IsNullOrEmpty(StatusLabel))
        {
            return $"{StatusLabel} {StatusValue}";
        }

        return StatusValue;
    }

    public CornerRadius CornerRadius
    {
        get { return (CornerRadius)GetValue(CornerRadiusProperty); }
        set { SetValue(CornerRadiusProperty, value); }
    }

    /// <summary>
    /// True only when both IsEnabled and IsAvailable are true; every color and hit-test decision in
    /// this class goes through it.
    /// </summary>
    private bool IsVisuallyEnabled => IsEnabled && IsAvailable;

    public SolidColorBrush? DefaultBorderBrush
    {
        get { return (SolidColorBrush?)GetValue(DefaultBorderBrushProperty); }
        set { SetValue(DefaultBorderBrushProperty, value); }
    }

    public SolidColorBrush? DefaultForeground
    {
        get { return (SolidColorBrush?)GetValue(DefaultForegroundProperty); }
        set { SetValue(DefaultForegroundProperty, value); }
    }

    public SolidColorBrush? DefaultBackground
    {
        get { return (SolidColorBrush?)GetValue(DefaultBackgroundProperty); }
        set { SetValue(DefaultBackgroundProperty, value); }
    }

    public SolidColorBrush? DisabledForeground
    {
        get { return (SolidColorBrush?)GetValue(DisabledForegroundProperty); }
        set { SetValue(DisabledForegroundProperty, value); }
    }

    public SolidColorBrush? DisabledBackground
    {
        get { return (SolidColorBrush?)GetValue(DisabledBackgroundProperty); }
        set { SetValue(DisabledBackgroundProperty, value); }
    }

    public SolidColorBrush? HoverBorderBrush
    {
        get { return (SolidColorBrush?)GetValue(HoverBorderBrushProperty); }
        set { SetValue(HoverBorderBrushProperty, value); }
    }

    public SolidColorBrush? HoverBackground
    {
        get { return (SolidColorBrush?)GetValue(HoverBackgroundProperty); }
        set { SetValue(HoverBackgroundProperty, value); }
    }

    protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseEnter(e);
        if (IsVisuallyEnabled)
        {
            // Starts from a fresh copy of DefaultBackground, not from the brush now shown, so an
            // enter that interrupts a leave jumps back to the default color before fading to the
            // hover color.
            ApplyColorAnimation(HoverBackground, DefaultBackground, brush => Background = brush);
            ApplyColorAnimation(HoverBorderBrush, DefaultBorderBrush, brush => BorderBrush = brush);
        }
    }

    protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        // When not visually enabled the colors are left alone, so the disabled look is not
        // replaced by default or hover colors.
        if (IsVisuallyEnabled)
        {
            ApplyColorAnimation(DefaultBackground, HoverBackground, brush => Background = brush);
            ApplyColorAnimation(DefaultBorderBrush, HoverBorderBrush, brush => BorderBrush = brush);
        }
    }

    private void OnIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        ChangeEnabledBrush();
    }

    private void ChangeEnabledBrush()
    {
        // Turning off hit testing keeps clicks, hover and mouse enter/leave away from a button
        // that is enabled but unavailable.
        IsHitTestVisible = IsVisuallyEnabled;

        // Each branch animates from the other state's brush to this state's brush; e.g. becoming
        // unavailable copies DefaultBackground onto the button and fades it to DisabledBackground.
        // A null source brush leaves that property unchanged, and a null target holds the source
        // color.
        if (IsVisuallyEnabled)
        {
            ApplyColorAnimation(DefaultBackground, DisabledBackground, brush => Background = brush);
            ApplyColorAnimation(DefaultForeground, DisabledForeground, brush => Foreground = brush);
        }
        else
        {
            ApplyColorAnimation(DisabledBackground, DefaultBackground, brush => Background = brush);
            ApplyColorAnimation(DisabledForeground, DefaultForeground, brush => Foreground = brush);
        }
    }

    private static void OnIsAvailableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ButtonWithAnimations button)
        {
            button.ChangeEnabledBrush();
        }
    }

    private static void OnStatusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ButtonWithAnimations button)
        {
            button.RaiseNameAutomationEvent();
        }
    }

    private void RaiseNameAutomationEvent()
    {
        // FromElement only returns a peer that already exists, so nothing is raised until an
        // automation client has caused the peer to be created.
        if (UIElementAutomationPeer.FromElement(this) is ButtonWithAnimationsAutomationPeer peer)
        {
            // The old value is passed as empty because the previous composed name is not stored;
            // GetName rebuilds the new one through GetNameCore.
            peer.RaisePropertyChangedEvent(AutomationElementIdentifiers.NameProperty, string.Empty, peer.GetName());
        }
    }

    /// <summary>
    /// Puts a copy of currentBrush on the control through applyBrush, then animates that copy's
    /// Color toward targetBrush. A null currentBrush does nothing; a null targetBrush falls back to
    /// currentBrush, so the copy is applied but keeps its color.
    /// </summary>
    private void ApplyColorAnimation(SolidColorBrush? targetBrush, SolidColorBrush? currentBrush, Action<SolidColorBrush> applyBrush)
    {
        if (currentBrush == null)
        {
            return;
        }

        targetBrush ??= currentBrush;

        // CloneCurrentValue yields an unfrozen copy, so shared or frozen resource brushes are
        // never animated directly (animating a frozen brush throws) and other users of the brush
        // are not recolored.
        var clonedBrush = currentBrush.CloneCurrentValue();
        applyBrush(clonedBrush);

        AnimateColor(clonedBrush, targetBrush);
    }

    private void AnimateColor(SolidColorBrush currentBrush, SolidColorBrush targetBrush)
    {
        var colorAnimation = new ColorAnimation
        {
            To = targetBrush?.Color ?? Colors.Transparent,
            Duration = TimeSpan.FromMilliseconds(200)
        };

        // With the default HoldEnd fill behaviour the copy keeps the target color after the 200 ms
        // run.
        currentBrush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
    }

    private static void OnEnabledBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ButtonWithAnimations button)
        {
            button.ChangeEnabledBrush();
        }
    }

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new ButtonWithAnimationsAutomationPeer(this);
    }

    /// <summary>
    /// Reports the button as disabled while it is unavailable, and builds its name from the
    /// content, availability and status.
    /// </summary>
    public class ButtonWithAnimationsAutomationPeer : ButtonAutomationPeer
    {
        public ButtonWithAnimationsAutomationPeer(ButtonWithAnimations owner) : base(owner)
        {
        }

        protected override string GetAutomationIdCore()
        {
            // An explicitly set AutomationProperties.AutomationId wins; otherwise the base class
            // decides.
            string? automationId = AutomationProperties.GetAutomationId(Owner);
            if (!string.IsNullOrEmpty(automationId))
            {
                return automationId;
            }

            return base.GetAutomationIdCore();
        }

        protected override string GetNameCore()
        {
            var owner = (ButtonWithAnimations)Owner;

            // UnavailableName replaces the normal name only while IsAvailable is false and
            // UnavailableName is non-empty.
            string name = !owner.IsAvailable && !string.IsNullOrEmpty(owner.UnavailableName)
                ? owner.UnavailableName
                : base.GetNameCore();

            string composed = owner.ComposeStatus();
            if (!string.IsNullOrEmpty(composed))
            {
                // Appends the status after a comma; e.g. name "Connect" with label "Status" and
                // value "Offline" gives "Connect, Status Offline", and an empty name gives just
                // "Status Offline".
                name = string.IsNullOrEmpty(name) ? composed : $"{name}, {composed}";
            }

            return name;
        }

        protected override bool IsEnabledCore()
        {
            // Automation clients see the button as disabled while it is unavailable, matching
            // IsVisuallyEnabled, even though IsEnabled stays true.
            return base.IsEnabledCore() && ((ButtonWithAnimations)Owner).IsAvailable;
        }
    }
}
