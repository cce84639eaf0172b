/*
 * Draws a radio-button-like control and keeps at most one checked button per GroupName inside the
 * same Window. A click, Space or Enter, or a UI Automation Select sets IsChecked. The change
 * callback then does three things: it unchecks same-group buttons found by walking the Window's
 * visual tree, it refreshes the check mark and background, and it raises UIA selection events. The
 * border colour fades over 200 ms between a normal brush captured on load and a hover brush looked
 * up from resources, and a theme message makes the control look both up again.
 */
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models.Messages;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace beltetro.ellaLin.Controls;

public partial class CustomRadioButton : UserControl
{
    /// <summary>
    /// Two-way by default, so a check made by clicking flows back to a bound source property.
    /// </summary>
    public static readonly DependencyProperty IsCheckedProperty =
        DependencyProperty.Register(nameof(IsChecked), typeof(bool), typeof(CustomRadioButton),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsCheckedChanged));

    public static readonly DependencyProperty ContentProperty =
        DependencyProperty.Register(nameof(Content), typeof(string), typeof(CustomRadioButton),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty GroupNameProperty =
        DependencyProperty.Register(nameof(GroupName), typeof(string), typeof(CustomRadioButton),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(object), typeof(CustomRadioButton),
            new PropertyMetadata(null));

    private const string HoverColorKey = "CheckActiveBgHover";
    private SolidColorBrush? _hoverBorderBrush;
    private SolidColorBrush? _normalBorderBrush;

    public CustomRadioButton()
    {
        InitializeComponent();
        MouseEnter += OnMouseEnter;
        MouseLeave += OnMouseLeave;
        MouseLeftButtonDown += OnMouseLeftButtonUp;
        KeyDown += OnKeyDown;
        Loaded += OnLoaded;

        // At this point both border brushes are still null, so only the check mark visibility
        // takes effect and the border animation is skipped.
        UpdateVisualState();
    }

    public object Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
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

    public string GroupName
    {
        get => (string)GetValue(GroupNameProperty);
        set => SetValue(GroupNameProperty, value);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once, and WeakReferenceMessenger throws if the same recipient
        // registers twice for one message type.
        if (!WeakReferenceMessenger.Default.IsRegistered<ThemeChangedMessage>(this))
            WeakReferenceMessenger.Default.Register<ThemeChangedMessage>(this, OnThemeChanged);
        // A control that ignores hit testing also drops out of keyboard focus and the tab order.
        Focusable = IsHitTestVisible;
        IsTabStop = IsHitTestVisible;
        // The control's BorderBrush, or a transparent brush when it has none, becomes the normal
        // colour. _normalBorderBrush stays null only if that brush is not a SolidColorBrush.
        CheckboxBorder.BorderBrush = BorderBrush ?? new SolidColorBrush(Colors.Transparent);
        _normalBorderBrush = CheckboxBorder.BorderBrush as SolidColorBrush;
        _hoverBorderBrush = TryFindResource(HoverColorKey) as SolidColorBrush;
        UpdateBackground();
    }

    private void OnThemeChanged(object recipient, ThemeChangedMessage message)
    {
        UpdateVisualState();
        UpdateBackground();
        _hoverBorderBrush = TryFindResource(HoverColorKey) as SolidColorBrush;
    }

    private void UpdateBackground()
    {
        // Looked up at application level; a missing key leaves the current background unchanged.
        var key = IsChecked ? "CheckActiveBg" : "CheckBg";
        if (Application.Current.TryFindResource(key) is SolidColorBrush brush) CheckboxBorder.Background = brush;
    }

    public void OnMouseEnter(object sender, MouseEventArgs e)
    {
        ApplyColorAnimation(_hoverBorderBrush, _normalBorderBrush, b => CheckboxBorder.BorderBrush = b);
    }

    public void OnMouseLeave(object sender, MouseEventArgs e)
    {
        ApplyColorAnimation(_normalBorderBrush, _hoverBorderBrush, b => CheckboxBorder.BorderBrush = b);
    }

    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Only an unchecked button changes state; clicking a checked one never unchecks it.
        if (!IsChecked)
        {
            IsChecked = true;
            SetCheckedInGroup();
        }

        UpdateVisualState();
        UpdateBackground();
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Space and Enter act like a click and are marked handled so they go no further.
        if (e.Key == Key.Space || e.Key == Key.Enter)
        {
            if (!IsChecked)
            {
                IsChecked = true;
                SetCheckedInGroup();
            }

            UpdateVisualState();
            UpdateBackground();
            e.Handled = true;
        }
    }

    private static void OnIsCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var radioButton = (CustomRadioButton)d;
        // Running the group search here covers every way IsChecked becomes true, including
        // bindings and the automation peer. Siblings set to false re-enter this callback but do
        // not search again.
        if (radioButton.IsChecked) radioButton.SetCheckedInGroup();
        radioButton.UpdateVisualState();
        radioButton.UpdateBackground();

        // FromElement returns an existing peer without creating one, so these events are raised
        // only once a peer exists.
        if (UIElementAutomationPeer.FromElement(radioButton) is CustomRadioButtonAutomationPeer peer)
            peer.RaiseSelectionChanged((bool)e.OldValue, (bool)e.NewValue);
    }

    /// <summary>
    /// Depth-first walk over every visual descendant that unchecks each other CustomRadioButton
    /// with an equal GroupName. Buttons that all keep the empty default GroupName count as one
    /// group.
    /// </summary>
    private void SetCheckedInGroupRecursive(DependencyObject parent)
    {
        var childCount = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is CustomRadioButton radioButton && radioButton != this && radioButton.GroupName == GroupName)
                radioButton.IsChecked = false;
            SetCheckedInGroupRecursive(child);
        }
    }

    private void SetCheckedInGroup()
    {
        // Climbs to the nearest Window ancestor. If there is none, for example before the control
        // is attached, no sibling is unchecked.
        var parent = VisualTreeHelper.GetParent(this);
        while (parent is not null && parent is not Window)
            parent = VisualTreeHelper.GetParent(parent);
        if (parent is not null)
        {
            var window = parent;
            SetCheckedInGroupRecursive(window);
        }
    }

    private void UpdateVisualState()
    {
        if (CheckboxBorder is null || CheckMark is null) return;
        CheckMark.Visibility = IsChecked ? Visibility.Visible : Visibility.Collapsed;
        // Fades the border from the hover colour back to the normal colour.
        ApplyColorAnimation(_normalBorderBrush, _hoverBorderBrush, b => CheckboxBorder.BorderBrush = b);
    }

    private void ApplyColorAnimation(SolidColorBrush? targetBrush, SolidColorBrush? currentBrush,
        Action<SolidColorBrush> applyBrush)
    {
        if (targetBrush is not null && currentBrush is not null)
        {
            // Animating a clone leaves the captured and resource brushes untouched. The clone
            // starts at the current colour and is installed before its colour runs to the
            // target's.
            var newBrush = currentBrush.Clone();
            applyBrush(newBrush);
            AnimateColor(newBrush, targetBrush);
        }
    }

    private void AnimateColor(SolidColorBrush currentBrush, SolidColorBrush targetBrush)
    {
        var animation = new ColorAnimation
        {
            To = targetBrush?.Color ?? Colors.Transparent,
            Duration = TimeSpan.FromMilliseconds(200)
        };
        currentBrush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
    }

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new CustomRadioButtonAutomationPeer(this);
    }
}

/// <summary>
/// Presents the control to UI Automation as a radio button that exposes the SelectionItem pattern
/// and is named by its Content text.
/// </summary>
public class CustomRadioButtonAutomationPeer : FrameworkElementAutomationPeer, System.Windows.Automation.Provider.ISelectionItemProvider
{
    private readonly CustomRadioButton _owner;

    public CustomRadioButtonAutomationPeer(CustomRadioButton owner) : base(owner)
    {
        _owner = owner;
    }

    protected override bool IsControlElementCore()
    {
        // An element that ignores hit testing leaves the control view and, further down, reports
        // no children.
        return _owner.IsHitTestVisible && base.IsControlElementCore();
    }

    protected override AutomationControlType GetAutomationControlTypeCore()
    {
        return AutomationControlType.RadioButton;
    }

    protected override string? GetClassNameCore()
    {
        return nameof(CustomRadioButton);
    }

    protected override string? GetNameCore()
    {
        if (!string.IsNullOrEmpty(_owner.Content))
            return _owner.Content;
        return base.GetNameCore();
    }

    protected override List<AutomationPeer>? GetChildrenCore()
    {
        if (!_owner.IsHitTestVisible)
            return null;
        return base.GetChildrenCore();
    }

    public override object? GetPattern(PatternInterface patternInterface)
    {
        if (patternInterface == System.Windows.Automation.Peers.PatternInterface.SelectionItem)
            return this;
        return base.GetPattern(patternInterface);
    }

    #region ISelectionItemProvider Implementation

    /// <summary>
    /// Selection maps directly to IsChecked. Select and AddToSelection set it to true, so the
    /// change callback unchecks the rest of the group.
    /// </summary>
    public bool IsSelected => _owner.IsChecked;

    public System.Windows.Automation.Provider.IRawElementProviderSimple? SelectionContainer => null;

    public void AddToSelection()
    {
        _owner.IsChecked = true;
    }

    public void RemoveFromSelection()
    {
    }

    public void Select()
    {
        _owner.IsChecked = true;
    }

    #endregion

    /// <summary>
    /// The IsSelected change is reported in both directions, but the element-selected event fires
    /// only when the button becomes checked.
    /// </summary>
    public void RaiseSelectionChanged(bool oldValue, bool newValue)
    {
        RaisePropertyChangedEvent(System.Windows.Automation.SelectionItemPatternIdentifiers.IsSelectedProperty, oldValue, newValue);
        if (newValue)
            RaiseAutomationEvent(AutomationEvents.SelectionItemPatternOnElementSelected);
    }
}
