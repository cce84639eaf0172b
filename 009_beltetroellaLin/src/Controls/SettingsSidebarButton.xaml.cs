/*
 * Implements a selectable sidebar entry whose visual states are color animations on cloned
 * brushes. A left-button release, Enter or Space, and UI Automation all reach the mouse-up
 * handler. That handler raises the bubbling Selected event and then runs Command if it can
 * execute. Changing IsSelected runs OnIsSelectedChanged, which animates toward the selected or
 * unselected resource colors and informs an existing automation peer. Hover and keyboard focus
 * animate the background only while unselected, and a theme message replays the current state so
 * the colors follow the newly active resources.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models.Messages;

namespace beltetro.ellaLin.Controls;

public partial class SettingsSidebarButton
{
    public static readonly DependencyProperty TextProperty
        = DependencyProperty.Register(nameof(Text), typeof(string), typeof(SettingsSidebarButton));

    /// <summary>
    /// Nothing in this class assigns IsSelected, so a handler of this bubbling event, or other
    /// outside code, must set it for selection visuals to change.
    /// </summary>
    public static readonly RoutedEvent SelectedEvent
        = EventManager.RegisterRoutedEvent(nameof(Selected), RoutingStrategy.Bubble,
            typeof(RoutedEventHandler), typeof(SettingsSidebarButton));

    /// <summary>
    /// The callback runs only when the effective value changes, so setting the current value again
    /// starts no animation and raises no automation event.
    /// </summary>
    public static readonly DependencyProperty IsSelectedProperty
        = DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(SettingsSidebarButton),
            new PropertyMetadata(false, OnIsSelectedChanged));

    public static readonly DependencyProperty CommandProperty
        = DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(SettingsSidebarButton),
            new PropertyMetadata());

    public static readonly DependencyProperty CommandParameterProperty
        = DependencyProperty.Register(nameof(CommandParameter), typeof(object), typeof(SettingsSidebarButton),
            new PropertyMetadata());

    public static readonly DependencyProperty TextHorizontalAlignmentProperty
        = DependencyProperty.Register(nameof(TextHorizontalAlignment), typeof(HorizontalAlignment),
            typeof(SettingsSidebarButton), new PropertyMetadata(HorizontalAlignment.Left));

    public static readonly DependencyProperty TextFontWeightProperty
        = DependencyProperty.Register(nameof(TextFontWeight), typeof(FontWeight), typeof(SettingsSidebarButton),
            new PropertyMetadata(FontWeights.Normal));

    public HorizontalAlignment TextHorizontalAlignment
    {
        get => (HorizontalAlignment)GetValue(TextHorizontalAlignmentProperty);
        set => SetValue(TextHorizontalAlignmentProperty, value);
    }

    public FontWeight TextFontWeight
    {
        get => (FontWeight)GetValue(TextFontWeightProperty);
        set => SetValue(TextFontWeightProperty, value);
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public event RoutedEventHandler Selected
    {
        add => AddHandler(SelectedEvent, value);
        remove => RemoveHandler(SelectedEvent, value);
    }

    public bool IsSelected
    {
        get => (bool)GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

    public ICommand Command
    {
        get => (ICommand)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public object CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    public SettingsSidebarButton()
    {
        InitializeComponent();

        // WeakReferenceMessenger holds the recipient weakly, so this registration alone does not
        // keep the control alive.
        WeakReferenceMessenger.Default.Register<ThemeChangedMessage>(this,
            (_, message) => OnThemeChanged(_, message));
    }

    /// <summary>
    /// Selected is raised synchronously before Command runs, so its handlers see the activation
    /// before the command's effects. The event args are never read, which is why keyboard and
    /// automation callers pass null.
    /// </summary>
    private void ButtonBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        RaiseEvent(new RoutedEventArgs(SelectedEvent));

        // A null Command gives null, which ?? turns into false, so Selected still fires without a
        // command.
        if (Command?.CanExecute(CommandParameter) ?? false)
        {
            Command.Execute(CommandParameter);
        }
    }

    private void ButtonBorder_MouseEnter(object sender, MouseEventArgs e)
    {
        // Hover is ignored while selected so it does not overwrite the selected background.
        if (IsSelected)
        {
            return;
        }

        // From is fixed to the PrimaryBlock color, so re-entering during a fade-out snaps to that
        // color and does not continue from the current one.
        var hoverColor = ((SolidColorBrush)FindResource("PrimaryBlockHover")).Color;
        var animation = new ColorAnimation
        {
            From = ((SolidColorBrush)FindResource("PrimaryBlock")).Color,
            To = hoverColor,
            Duration = TimeSpan.FromMilliseconds(200)
        };

        // Cloning gives an unfrozen copy owned by this control, so the animation never acts on a
        // brush shared through resources.
        var background = (ButtonBorder.Background as SolidColorBrush).Clone();
        ButtonBorder.Background = background;
        background.BeginAnimation(SolidColorBrush.ColorProperty, animation);
    }

    private void ButtonBorder_MouseLeave(object sender, MouseEventArgs e)
    {
        if (IsSelected)
        {
            return;
        }

        // No From is set, so the fade to transparent starts from whatever color is showing,
        // including partway through a hover fade.
        var animation = new ColorAnimation
        {
            To = Colors.Transparent,
            Duration = TimeSpan.FromMilliseconds(200)
        };

        var background = (ButtonBorder.Background as SolidColorBrush).Clone();
        ButtonBorder.Background = background;
        background.BeginAnimation(SolidColorBrush.ColorProperty, animation);
    }

    /// <summary>
    /// Keyboard focus reuses the hover visuals. Passing null is fine because the hover handlers
    /// never read their args.
    /// </summary>
    private void Root_GotFocus(object sender, RoutedEventArgs e)
    {
        ButtonBorder_MouseEnter(sender, null);
    }

    private void Root_LostFocus(object sender, RoutedEventArgs e)
    {
        ButtonBorder_MouseLeave(sender, null);
    }

    private void Root_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter and Space activate through the same path as a click, and marking the event handled
        // stops it from bubbling further.
        if (e.Key == Key.Enter || e.Key == Key.Space)
        {
            InvokeFromAutomation();
            e.Handled = true;
        }
    }

    /// <summary>
    /// The state is read back from the property, which equals e.NewValue here. FromElement returns
    /// only a peer that already exists, so the toggle change is reported only once automation has
    /// created one.
    /// </summary>
    private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not SettingsSidebarButton sidebarButton)
        {
            return;
        }

        if (sidebarButton.IsSelected)
        {
            sidebarButton.OnSelected();
        }
        else
        {
            sidebarButton.OnDeselected();
        }

        if (UIElementAutomationPeer.FromElement(sidebarButton) is SettingsSidebarButtonAutomationPeer peer)
        {
            peer.RaiseToggleChanged((bool)e.OldValue, (bool)e.NewValue);
        }
    }

    /// <summary>
    /// Animates the text toward the selected foreground and the background toward the selected
    /// border resource, each over 200 ms. A brush that is not a SolidColorBrush is left as is.
    /// </summary>
    private void OnSelected()
    {
        var foregroundAnimation = new ColorAnimation
        {
            To = ((SolidColorBrush)FindResource("SidebarButtonForeground_SelectedBrush")).Color,
            Duration = TimeSpan.FromMilliseconds(200)
        };

        var borderAnimation = new ColorAnimation
        {
            To = ((SolidColorBrush)FindResource("SidebarButtonBorder_SelectedBrush")).Color,
            Duration = TimeSpan.FromMilliseconds(200)
        };

        if (ButtonText.Foreground is SolidColorBrush foreground)
        {
            var foregroundBrush = foreground.Clone();
            ButtonText.Foreground = foregroundBrush;
            foregroundBrush.BeginAnimation(SolidColorBrush.ColorProperty, foregroundAnimation);
        }

        if (ButtonBorder.Background is SolidColorBrush background)
        {
            var backgroundBrush = background.Clone();
            ButtonBorder.Background = backgroundBrush;
            backgroundBrush.BeginAnimation(SolidColorBrush.ColorProperty, borderAnimation);
        }
    }

    /// <summary>
    /// Mirror of OnSelected that uses the unselected resources.
    /// </summary>
    private void OnDeselected()
    {
        var foregroundAnimation = new ColorAnimation
        {
            To = ((SolidColorBrush)FindResource("SidebarButtonForeground_UnselectedBrush")).Color,
            Duration = TimeSpan.FromMilliseconds(200)
        };

        var borderAnimation = new ColorAnimation
        {
            To = ((SolidColorBrush)FindResource("SidebarButtonBorder_UnselectedBrush")).Color,
            Duration = TimeSpan.FromMilliseconds(200)
        };

        if (ButtonText.Foreground is SolidColorBrush foreground)
        {
            var foregroundBrush = foreground.Clone();
            ButtonText.Foreground = foregroundBrush;
            foregroundBrush.BeginAnimation(SolidColorBrush.ColorProperty, foregroundAnimation);
        }

        if (ButtonBorder.Background is SolidColorBrush background)
        {
            var backgroundBrush = background.Clone();
            ButtonBorder.Background = backgroundBrush;
            backgroundBrush.BeginAnimation(SolidColorBrush.ColorProperty, borderAnimation);
        }
    }

    /// <summary>
    /// Shared by keyboard handling and the automation peer, and behaves exactly like a mouse click.
    /// </summary>
    internal void InvokeFromAutomation()
    {
        ButtonBorder_MouseLeftButtonUp(this, null);
    }

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new SettingsSidebarButtonAutomationPeer(this);
    }

    /// <summary>
    /// Re-runs the state animation so its targets are resolved from the current resources. A hover
    /// color in progress is not restored.
    /// </summary>
    private void OnThemeChanged(object recipient, ThemeChangedMessage message)
    {
        if (IsSelected)
        {
            OnSelected();
            return;
        }

        OnDeselected();
    }
}
