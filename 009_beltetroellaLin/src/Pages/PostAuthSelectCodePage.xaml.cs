/*
 * Lets the user pick an activation code after authentication. The page binds to the shared
 * select-code view model. Each code button carries its ActivationCode in Tag, which the click
 * handler passes to the view model before announcing the code's accessibility description through
 * a UI Automation notification. Item borders carry their CustomRadioButton in Tag. Hover events
 * are forwarded to that radio button, and while it is unchecked, the border color animates toward
 * the StrokeBrand resource on enter and back to transparent on leave.
 */
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.ViewModels;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using beltetro.ellaLin.Controls;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Services;

namespace beltetro.ellaLin.Pages;

public partial class PostAuthSelectCodePage : UserControl
{
    private readonly INavigationService? _navigationService;
    private readonly Models.Interfaces.IAuthService _authService = ServiceLocator.AuthService;

    public PostAuthSelectCodePage()
    {
        _navigationService = NavigationServiceFactory.Get();

        InitializeComponent();
        DataContext = ViewModelLocator.PostAuthSelectCodeViewModel;
    }

    private void BackBtn(object sender, RoutedEventArgs e) => _navigationService?.GoBack();

    private void CloseBtn(object sender, RoutedEventArgs e) => _authService.SkipAuth();

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from senders that are not buttons, or from buttons whose Tag is not an
        // ActivationCode, are ignored.
        if (sender is Button btn && btn.Tag is ActivationCode code)
        {
            ViewModelLocator.PostAuthSelectCodeViewModel.SelectCode(code);

            // The announcement follows SelectCode, and RaiseNotification skips an empty
            // description.
            RaiseNotification(code.AccessibilityDescription, "codeSelected");
        }
    }

    private void RaiseNotification(string message, string activityId)
    {
        if (string.IsNullOrEmpty(message))
            return;

        // Marshals to the UI thread before touching the automation peer, re-entering this method
        // there.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => RaiseNotification(message, activityId));
            return;
        }

        var peer = UIElementAutomationPeer.FromElement(this) ?? UIElementAutomationPeer.CreatePeerForElement(this);
        peer?.RaiseNotificationEvent(
            System.Windows.Automation.AutomationNotificationKind.Other,
            System.Windows.Automation.AutomationNotificationProcessing.ImportantMostRecent,
            message,
            activityId);
    }

    private void ItemBorder_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (sender is Border border && border.Tag is CustomRadioButton radioButton)
        {
            // The radio button receives the hover so its own visuals react as if the pointer were
            // over it, with itself as sender and no event args.
            radioButton.OnMouseEnter(radioButton, null);

            // A checked item keeps its border; only unchecked items get the hover highlight.
            if (!radioButton.IsChecked)
            {
                var color = ((SolidColorBrush)FindResource("StrokeBrand")).Color;
                var colorAnimation = new ColorAnimation
                {
                    To = color,
                    Duration = TimeSpan.FromMilliseconds(200),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };

                var animatableBrush = border.BorderBrush as SolidColorBrush;
                // A frozen brush cannot be animated, so it is replaced by an unfrozen brush
                // holding the same current color, or transparent if there was no brush.
                if (animatableBrush == null || animatableBrush.IsFrozen)
                {
                    animatableBrush = new SolidColorBrush(((SolidColorBrush)border.BorderBrush)?.Color ?? Colors.Transparent);
                    border.BorderBrush = animatableBrush;
                }

                // Starting a new animation on ColorProperty replaces any running one and begins
                // from the current color, so quick enter and leave moves change smoothly.
                animatableBrush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
            }
        }
    }

    private void ItemBorder_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (sender is Border border && border.Tag is CustomRadioButton radioButton)
        {
            radioButton.OnMouseLeave(radioButton, null);

            // Mirrors the enter handler, fading an unchecked border back to transparent over 200
            // ms.
            if (!radioButton.IsChecked)
            {
                var color = Colors.Transparent;
                var colorAnimation = new ColorAnimation
                {
                    To = color,
                    Duration = TimeSpan.FromMilliseconds(200),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };

                var animatableBrush = border.BorderBrush as SolidColorBrush;
                if (animatableBrush == null || animatableBrush.IsFrozen)
                {
                    animatableBrush = new SolidColorBrush(((SolidColorBrush)border.BorderBrush)?.Color ?? Colors.Transparent);
                    border.BorderBrush = animatableBrush;
                }

                animatableBrush.BeginAnimation(SolidColorBrush.ColorProperty, colorAnimation);
            }
        }
    }
}
