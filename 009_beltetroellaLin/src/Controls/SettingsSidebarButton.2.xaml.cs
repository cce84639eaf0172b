/*
 * Sidebar button whose look follows a selected flag and whose click both raises a bubbling
 * Selected event and runs a bound command. Mouse hover and keyboard focus share one pair of
 * handlers that animate the border background. Both handlers are skipped while the button is
 * selected, so they never overwrite the selected colours. Changes to IsSelected, and theme-change
 * messages, run OnSelected or OnDeselected. These look up colours from resources at call time and
 * animate the text foreground and border background over 200 ms. Every animation runs on a fresh
 * clone of the current brush.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models.Messages;

namespace beltetro.ellaLin.Controls;

public partial class SettingsSidebarButton : UserControl
{
    public SettingsSidebarButton()
    {
        InitializeComponent();
        // The default messenger holds this recipient weakly, so the control can be collected
        // without unregistering; each theme change calls OnThemeChanged.
        WeakReferenceMessenger.Default.Register<ThemeChangedMessage>(this, OnThemeChanged);
    }

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(SettingsSidebarButton));

    /// <summary>
    /// Bubble routing lets a parent container handle Selected from any of its buttons with one
    /// handler.
    /// </summary>
    public static readonly RoutedEvent SelectedEvent =
        EventManager.RegisterRoutedEvent("Selected", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SettingsSidebarButton));

    /// <summary>
    /// The callback runs only when the value actually changes, so a button that starts unselected
    /// with the default false gets no OnDeselected call until a theme message arrives.
    /// </summary>
    public static readonly DependencyProperty IsSelectedProperty =
        DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(SettingsSidebarButton), new PropertyMetadata(false, OnIsSelectedChanged));

    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(SettingsSidebarButton), new PropertyMetadata(null));

    public static readonly DependencyProperty CommandParameterProperty =
        DependencyProperty.Register(nameof(CommandParameter), typeof(object), typeof(SettingsSidebarButton), new PropertyMetadata(null));

    public static readonly DependencyProperty TextHorizontalAlignmentProperty =
        DependencyProperty.Register(nameof(TextHorizontalAlignment), typeof(HorizontalAlignment), typeof(SettingsSidebarButton), new PropertyMetadata(HorizontalAlignment.Left));

    // ── TextFontWeight ───────────────────────────────────────────────────────

    public static readonly DependencyProperty TextFontWeightProperty =
        DependencyProperty.Register(nameof(TextFontWeight), typeof(FontWeight), typeof(SettingsSidebarButton), new PropertyMetadata(FontWeights.Normal));

    // ── CLR properties ───────────────────────────────────────────────────────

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

    // ── Events ───────────────────────────────────────────────────────────────

    private void ButtonBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Selected is raised before the command runs, so listeners see the selection first; the
        // command runs only when CanExecute returns true, and a null Command is skipped.
        this.RaiseEvent(new RoutedEventArgs(SelectedEvent));
        if (this.Command?.CanExecute(this.CommandParameter) == true)
        {
            this.Command.Execute(this.CommandParameter);
        }
    }

    private void ButtonBorder_MouseEnter(object sender, MouseEventArgs e)
    {
        // While selected, the hover animation is suppressed so the background keeps the colour set
        // by OnSelected.
        if (IsSelected)
        {
            return;
        }

        Color targetColor = ((SolidColorBrush)this.FindResource("PrimaryBlockHover")).Color;

        ColorAnimation hoverAnimation = new ColorAnimation
        {
            From = ((SolidColorBrush)this.FindResource("PrimaryBlock")).Color,
            To = targetColor,
            Duration = TimeSpan.FromMilliseconds(200)
        };

        SolidColorBrush brush = ButtonBorder.Background as SolidColorBrush;
        // Cloning gives this border its own modifiable brush, so the animation changes only this
        // button and not a brush shared through resources; the clone replaces the background
        // before it is animated.
        brush = brush.Clone();
        ButtonBorder.Background = brush;
        brush.BeginAnimation(SolidColorBrush.ColorProperty, hoverAnimation);
    }

    private void ButtonBorder_MouseLeave(object sender, MouseEventArgs e)
    {
        if (IsSelected)
        {
            return;
        }

        // No From is set, so the fade to transparent starts from whatever colour the background
        // currently shows, including a hover animation still in progress.
        ColorAnimation normalAnimation = new ColorAnimation
        {
            To = Colors.Transparent,
            Duration = TimeSpan.FromMilliseconds(200)
        };

        SolidColorBrush brush = ButtonBorder.Background as SolidColorBrush;
        brush = brush.Clone();
        ButtonBorder.Background = brush;
        brush.BeginAnimation(SolidColorBrush.ColorProperty, normalAnimation);
    }

    private void ButtonBorder_GotFocus(object sender, RoutedEventArgs e)
    {
        // Keyboard focus reuses the hover look; the null event args are not read by the handler.
        ButtonBorder_MouseEnter(sender, null);
    }

    private void ButtonBorder_LostFocus(object sender, RoutedEventArgs e)
    {
        ButtonBorder_MouseLeave(sender, null);
    }

    private void ButtonBorder_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter acts as a click, raising Selected and running the command.
        if (e.Key == Key.Enter)
        {
            ButtonBorder_MouseLeftButtonUp(sender, null);
        }
    }

    private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not SettingsSidebarButton button)
        {
            return;
        }

        if (button.IsSelected)
        {
            button.OnSelected();
        }
        else
        {
            button.OnDeselected();
        }
    }

    private void OnSelected()
    {
        // Colours are resolved at call time, so calling again after a theme switch picks up the
        // new theme's values.
        Color targetForegroundColor = ((SolidColorBrush)this.FindResource("SidebarButtonForeground_SelectedBrush")).Color;
        Color targetBorderColor = ((SolidColorBrush)this.FindResource("SidebarButtonBorder_SelectedBrush")).Color;

        ColorAnimation foregroundAnimation = new ColorAnimation
        {
            To = targetForegroundColor,
            Duration = TimeSpan.FromMilliseconds(200)
        };

        ColorAnimation borderAnimation = new ColorAnimation
        {
            To = targetBorderColor,
            Duration = TimeSpan.FromMilliseconds(200)
        };

        // The text and the background are animated independently; either is skipped when its
        // current brush is not a SolidColorBrush.
        if (ButtonText.Foreground is SolidColorBrush foregroundBrush)
        {
            foregroundBrush = foregroundBrush.Clone();
            ButtonText.Foreground = foregroundBrush;
            foregroundBrush.BeginAnimation(SolidColorBrush.ColorProperty, foregroundAnimation);
        }

        if (ButtonBorder.Background is SolidColorBrush brush)
        {
            brush = brush.Clone();
            ButtonBorder.Background = brush;
            brush.BeginAnimation(SolidColorBrush.ColorProperty, borderAnimation);
        }
    }

    private void OnDeselected()
    {
        // Mirrors OnSelected with the unselected resources; animating only To lets the fade start
        // from the current selected colour.
        Color targetForegroundColor = ((SolidColorBrush)this.FindResource("SidebarButtonForeground_UnselectedBrush")).Color;
        Color targetBorderColor = ((SolidColorBrush)this.FindResource("SidebarButtonBorder_UnselectedBrush")).Color;

        ColorAnimation foregroundAnimation = new ColorAnimation
        {
            To = targetForegroundColor,
            Duration = TimeSpan.FromMilliseconds(200)
        };

        ColorAnimation borderAnimation = new ColorAnimation
        {
            To = targetBorderColor,
            Duration = TimeSpan.FromMilliseconds(200)
        };

        if (ButtonText.Foreground is SolidColorBrush foregroundBrush)
        {
            foregroundBrush = foregroundBrush.Clone();
            ButtonText.Foreground = foregroundBrush;
            foregroundBrush.BeginAnimation(SolidColorBrush.ColorProperty, foregroundAnimation);
        }

        if (ButtonBorder.Background is SolidColorBrush brush)
        {
            brush = brush.Clone();
            ButtonBorder.Background = brush;
            brush.BeginAnimation(SolidColorBrush.ColorProperty, borderAnimation);
        }
    }

    private void OnThemeChanged(object recipient, ThemeChangedMessage message)
    {
        // Re-applies the current state, so brushes that still show the old theme's colours after
        // their animations ended are animated to the new theme's resource values.
        if (IsSelected)
        {
            OnSelected();
        }
        else
        {
            OnDeselected();
        }
    }
}
