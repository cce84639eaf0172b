/*
 * A keyboard-focusable check box built as a UserControl, toggled by a left mouse press or by Enter
 * or Space, whose IsChecked binds two-way by default. Every IsChecked change goes through
 * OnIsCheckedChanged, which swaps the box background between two application brushes, shows or
 * hides the check mark, returns the border to its normal color and raises a UI Automation toggle
 * event. The border hover colors come from brushes captured when the control loads. A theme-change
 * message rereads the hover brush and refreshes the look.
 */
using beltetro.ellaLin.Models.Messages;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CommunityToolkit.Mvvm.Messaging;

namespace beltetro.ellaLin.Controls;

/// <summary>
/// Interaction logic for CustomCheckBox.xaml
/// </summary>
public partial class CustomCheckBox : UserControl
{
    // Ключ ресурса
    private const string HoverColorKey = "CheckActiveBgHover";
    /// <summary>
    /// Both brushes are null until Loaded, so border animations do nothing before then; the normal
    /// brush is whatever CheckboxBorder had at load time.
    /// </summary>
    private SolidColorBrush? _hoverBorderBrush;
    private SolidColorBrush? _normalBorderBrush;

    // Ресурс DependencyProperty для свойства IsChecked, изначально установленный в false
    public static readonly DependencyProperty IsCheckedProperty =
        DependencyProperty.Register(nameof(IsChecked), typeof(bool), typeof(CustomCheckBox),
            new FrameworkPropertyMetadata(false,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnIsCheckedChanged));

    public bool IsChecked
    {
        get => (bool)GetValue(IsCheckedProperty);
        set => SetValue(IsCheckedProperty, value);
    }

    public static readonly DependencyProperty ContentProperty =
        DependencyProperty.Register(nameof(Content), typeof(string), typeof(CustomCheckBox),
            new PropertyMetadata(string.Empty));

    public string Content
    {
        get => (string)GetValue(ContentProperty);
        set => SetValue(ContentProperty, value);
    }

    public CustomCheckBox()
    {
        InitializeComponent();
        // A UserControl is not focusable by default, and keyboard focus is needed for KeyDown to
        // reach this control.
        Focusable = true;
        IsTabStop = true;
        MouseEnter += OnMouseEnter;
        MouseLeave += OnMouseLeave;
        MouseLeftButtonDown += OnMouseLeftButtonUp;
        KeyDown += OnKeyDown;
        Loaded += OnLoaded;
        // This runs before Loaded, so only the check-mark visibility takes effect here.
        UpdateVisualState();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once, and the messenger throws if the same recipient registers
        // twice for one message type; weak references keep the messenger from holding the control
        // alive.
        if (!WeakReferenceMessenger.Default.IsRegistered<ThemeChangedMessage>(this))
        {
            WeakReferenceMessenger.Default.Register<ThemeChangedMessage>(this, OnThemeChanged);
        }

        // The transparent fallback ensures a normal brush exists, giving border animations a start
        // or end color.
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
        // Looked up at application level on each call, so replaced theme resources are picked up;
        // a missing key or a non-SolidColorBrush leaves the background as it is.
        var resourceKey = IsChecked ? "CheckActiveBg" : "CheckBg";
        if (Application.Current.TryFindResource(resourceKey) is SolidColorBrush brush)
        {
            CheckboxBorder.Background = brush;
        }
    }

    public void OnMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        ApplyColorAnimation(_hoverBorderBrush,
            _normalBorderBrush,
            b => CheckboxBorder.BorderBrush = b);
    }

    public void OnMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        ApplyColorAnimation(_normalBorderBrush,
            _hoverBorderBrush,
            b => CheckboxBorder.BorderBrush = b);
    }

    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        IsChecked = !IsChecked;
        UpdateBackground();
        UpdateVisualState();
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter || e.Key == Key.Space)
        {
            IsChecked = !IsChecked;
            // Marking the key handled stops it from bubbling on to parent elements.
            e.Handled = true;
        }
    }

    private static void OnIsCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (CustomCheckBox)d;
        control.UpdateBackground();
        control.UpdateVisualState();

        // Raised only if an automation client has already caused the peer to be created.
        if (UIElementAutomationPeer.FromElement(control) is CustomCheckBoxAutomationPeer peer)
        {
            peer.RaiseToggleChanged((bool)e.OldValue, (bool)e.NewValue);
        }
    }

    private void UpdateVisualState()
    {
        if (CheckboxBorder == null || CheckMark == null)
            return;
        CheckMark.Visibility = IsChecked ? Visibility.Visible : Visibility.Collapsed;
        // After any state change the border fades from the hover brush back to the normal one,
        // even if the pointer is still over the box.
        ApplyColorAnimation(_normalBorderBrush,
            _hoverBorderBrush,
            b => CheckboxBorder.BorderBrush = b);
    }

    /// <summary>
    /// Both brushes must be non-null, or nothing happens. Clone copies base values, so the fade
    /// starts from the stored brush's own color.
    /// </summary>
    private void ApplyColorAnimation(SolidColorBrush? targetBrush, SolidColorBrush? currentBrush, Action<SolidColorBrush> applyBrush)
    {
        if (targetBrush != null && currentBrush != null)
        {
            var clonedBrush = currentBrush.Clone();
            applyBrush(clonedBrush);

            AnimateColor(clonedBrush, targetBrush);
        }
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

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new CustomCheckBoxAutomationPeer(this);
    }
}

/// <summary>
/// Toggle flips IsChecked, whose change callback then raises the ToggleState event back through
/// this peer.
/// </summary>
public class CustomCheckBoxAutomationPeer : FrameworkElementAutomationPeer, IToggleProvider
{
    private readonly CustomCheckBox _owner;

    public CustomCheckBoxAutomationPeer(CustomCheckBox owner) : base(owner)
    {
        _owner = owner;
    }

    protected override AutomationControlType GetAutomationControlTypeCore()
    {
        return AutomationControlType.CheckBox;
    }

    protected override string GetClassNameCore()
    {
        return nameof(CustomCheckBox);
    }

    protected override string GetNameCore()
    {
        if (!string.IsNullOrEmpty(_owner.Content))
        {
            return _owner.Content;
        }

        return base.GetNameCore();
    }

    /// <summary>
    /// Returning itself for Toggle exposes ToggleState and Toggle to automation clients.
    /// </summary>
    public override object? GetPattern(PatternInterface patternInterface)
    {
        if (patternInterface == PatternInterface.Toggle)
        {
            return this;
        }

        return base.GetPattern(patternInterface);
    }

    public ToggleState ToggleState => _owner.IsChecked ? ToggleState.On : ToggleState.Off;

    public void Toggle() => _owner.IsChecked = !_owner.IsChecked;

    public void RaiseToggleChanged(bool oldValue, bool newValue)
    {
        RaisePropertyChangedEvent(
            TogglePatternIdentifiers.ToggleStateProperty,
            oldValue ? ToggleState.On : ToggleState.Off,
            newValue ? ToggleState.On : ToggleState.Off);
    }
}
