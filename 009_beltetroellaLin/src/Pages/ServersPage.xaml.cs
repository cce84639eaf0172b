/*
 * Hosts the servers screen. It binds one shared view model, embeds a servers-list page and a
 * favourites page in two frames, and turns view-model property changes into screen-reader
 * notifications and keyboard-focus moves. OnViewModelPropertyChanged sends CurrentVpnState,
 * LocationIp and HasConnectingProblem changes to announce and focus helpers. Most of those helpers
 * queue their work on the dispatcher, so it runs after the visual tree has caught up with the new
 * state. ShowFavouritePage and ShowServersListPage swap the two frame containers through the
 * nested AnimationHelper and keep IsFavVisible and IsListVisible opposite to each other.
 * OnNavigatedTo takes a list of server strings and hands it to the view model.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using beltetro.ellaLin.Dialogs;
using beltetro.ellaLin.Infrastructure.Providers;
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.ViewModels;
using beltetro.ellaLin.ViewModels.ServersPage;
using System.Windows.Automation.Peers;

namespace beltetro.ellaLin.Pages;

/// <summary>
/// Interaction logic for ServersPage.xaml
/// </summary>
public partial class ServersPage : UserControl, INavigable
{
    /// <summary>
    /// Shared view model from the locator. It is this control's DataContext and also the servers
    /// list page's, so both react to the same state.
    /// </summary>
    private readonly ServersViewModel _viewModel;
    private ServersListPage _serversListPage;
    private FavouriteServersPage _favouriteServersPage;
    /// <summary>
    /// Set only when the connecting-problem banner was announced while authorized.
    /// HandleConnectingProblem uses it to restore focus to the connect button when a problem it
    /// handled clears, rather than on every false value.
    /// </summary>
    private bool _connectingProblemShown;
            
    /// <summary>
    /// Starts true while IsFavVisible starts false. Every path in the Show methods that changes one
    /// of them sets the pair to opposite values.
    /// </summary>
    public bool IsListVisible { get; private set; } = true;

    public ServersPage()
    {
        _viewModel = ViewModelLocator.ServersViewModel;
        // Assigned before InitializeComponent so bindings created while the XAML loads already
        // resolve against the view model.
        DataContext = _viewModel;

        InitializeComponent();
        _serversListPage = AppServiceProvider.Provider.GetRequiredService<ServersListPage>();
        _favouriteServersPage = AppServiceProvider.Provider.GetRequiredService<FavouriteServersPage>();
        // Only the list page is given this view model; the favourites page keeps whatever
        // DataContext it already has.
        _serversListPage.DataContext = _viewModel;
        ServersList.Navigate(_serversListPage);
        FavouriteServers.Navigate(_favouriteServersPage);

        // Any property other than the three handled in OnViewModelPropertyChanged is ignored.
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void UpdateBannerCloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The banner close button hands focus back to the connect button through the deferred
        // FocusConnectButton.
        FocusConnectButton();
    }

    private void ConnectingProblemCloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        FocusConnectButton();
    }

    private void PopupMenu_Closed(object sender, EventArgs e)
    {
        // If focus escaped to Window (Escape path) or vanished, redirect to the
        // hamburger so the user lands on the elemnt, usefull for keyboard users.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            // When the hamburger is hidden or disabled it could not take focus, so neither the
            // hint is stamped nor focus moved.
            if (MenuButton is not { IsVisible: true, IsEnabled: true }) return;
            // Stamp the last real focus target (captured at Closing in ButtonWithAnimations)
            // so MainWindow.Window_LostKeyboardFocus can skip its Escape fallback and not
            // fight the Focus() calls ButtonWithAnimations does on its own path.
            DialogReturnFocusHint.Target = MenuButton;

            // Focus counts as lost only when it is null or sits on the Window itself. If the popup
            // already moved focus to a real element, that element keeps it.
            var focused = Keyboard.FocusedElement;
            if (focused is null || focused is Window)
            {
                // Focus() sets logical focus and Keyboard.Focus sets keyboard focus; both are
                // called so the hamburger holds both.
                MenuButton.Focus();
                Keyboard.Focus(MenuButton);
            }
        }));
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ServersViewModel.CurrentVpnState):
                AnnounceVpnState();
                break;
            case nameof(ServersViewModel.LocationIp):
                AnnounceLocationIp();
                break;
            case nameof(ServersViewModel.HasConnectingProblem):
                HandleConnectingProblem();
                break;
        }
    }

    /// <summary>
    /// Drive the user-facing announcement when the VPN connection state changes.
    /// Connected also heralds the Properties button.
    /// </summary>
    private void AnnounceVpnState()
    {
        // Connected is deferred to Render priority, while Connecting and Disconnected are
        // announced at once. Any other state produces no announcement.
        switch (_viewModel.CurrentVpnState)
        {
            case VpnManager.Abstracts.Entities.VpnState.Connected:
            {
                // Dispatch to Render priority so the peer list reflects the freshly-revealed
                // Properties button (it gets Visibility=Visible only after the new state lands).
                Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                {
                    // With status text S, server name N and hint H, the result is "S, N. H". A
                    // blank server name drops ", N", and an empty hint drops ". H".
                    var announcement = GetResource("ConnectedStatusString");
                    var serverName = _viewModel.OptimalServerName;
                    if (!string.IsNullOrWhiteSpace(serverName))
                    {
                        announcement = announcement + ", " + serverName;
                    }
                    var hint = GetResource("PropertiesAvailableString");
                    if (!string.IsNullOrEmpty(hint))
                    {
                        announcement = announcement + ". " + hint;
                    }
                    // The activity id groups announcements. With ImportantMostRecent processing, a
                    // screen reader keeps only the newest notification for the same id, so quick
                    // state flips do not queue up.
                    RaiseNotification(announcement, "vpnState");
                }));
                break;
            }
            case VpnManager.Abstracts.Entities.VpnState.Connecting:
            {
                // Unlike Connected, this runs immediately and adds no Properties hint. With status
                // C and server N it announces "C, N".
                var announcement = GetResource("ConnectingButtonString");
                var serverName = _viewModel.OptimalServerName;
                if (!string.IsNullOrWhiteSpace(serverName))
                {
                    announcement = announcement + ", " + serverName;
                }
                RaiseNotification(announcement, "vpnState");
                break;
            }
            case VpnManager.Abstracts.Entities.VpnState.Disconnected:
                RaiseNotification(GetResource("DisconnectedStatusString"), "vpnState");
                break;
        }
    }

    /// <summary>
    /// Announce the location once it has been resolved while connected.
    /// </summary>
    private void AnnounceLocationIp()
    {
        // Location is spoken only when connected and resolved. A LocationIp change that arrives
        // before either condition holds is not announced later by this method.
        if (_viewModel.CurrentVpnState != VpnManager.Abstracts.Entities.VpnState.Connected) return;
        if (!_viewModel.IsLocationResolved) return;
        RaiseNotification(_viewModel.LocationAccessibleName, "location");
    }

    /// <summary>
    /// React to HasConnectingProblem changing. Announce the banner and move keyboard
    /// focus to its Change button; when the banner goes away, restore focus to the
    /// connect button.
    /// </summary>
    private void HandleConnectingProblem()
    {
        // The banner is handled only for an authorized user. When unauthorized,
        // _connectingProblemShown stays false, so the else branch below also does nothing.
        if (_viewModel.HasConnectingProblem && _viewModel.AuthState == AuthState.Authorized)
        {
            _connectingProblemShown = true;
            // Banner text itself contains a "protocol" clause — just concatenate the two resource strings.
            var banner = GetResource("ConnectionTrouble");
            var hint = GetResource("ChangeProtocolToString");
            // An empty hint leaves the banner text alone, without a trailing ". ".
            var announcement = string.IsNullOrEmpty(hint) ? banner : banner + ". " + hint;
            RaiseNotification(announcement, "connectingProblem");

            // Move keyboard focus to the Change button so Enter activates it.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                // Deferred to Input priority so the banner's Change button is in the visual tree
                // by the time it is looked up. If it is not found, focus stays where it was.
                var target = FindByAutomationId(this, "ConnectingProblemChangeButton");
                if (target is null)
                {
                    return;
                }

                target.Focus();
                Keyboard.Focus(target);
            }));
        }
        else if (!_viewModel.HasConnectingProblem && _connectingProblemShown)
        {
            // Probe reset → banner auto-closed. Restore focus to the connect button.
            _connectingProblemShown = false;
            // This runs only when a problem this method announced has cleared. The flag is reset
            // first, so a later false value does not move focus again.
            FocusConnectButton();
        }
    }

    /// <summary>
    /// Move keyboard focus onto the first focusable button inside the connect button,
    /// falling back to the connect button itself. Per WCAG 2.1 SC 4.1.2.
    /// </summary>
    private void FocusConnectButton()
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            // Takes the first focusable Button found depth-first inside the connect button's
            // template.
            UIElement? focusable = FindFocusableButton(ConnectButton);
            if (focusable is null)
            {
                // Fallback: focus the connect button directly. AP advertises the right
                // role/name so SR can at least land on the control.
                focusable = ConnectButton;
            }
            focusable.Focus();
            Keyboard.Focus(focusable);
        }));
    }

    /// <summary>
    /// Depth-first pre-order walk. Each child is tested before its own children, the root itself is
    /// never tested, and null is returned when no focusable Button exists.
    /// </summary>
    private static System.Windows.Controls.Button? FindFocusableButton(DependencyObject root)
    {
        var childCount = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is System.Windows.Controls.Button btn && btn.Focusable)
                return btn;
            if (FindFocusableButton(child) is { } found)
                return found;
        }
        return null;
    }

    private static string GetResource(string key)
    {
        // A missing key yields an empty string. A non-string resource becomes its ToString() text.
        var resource = Application.Current.TryFindResource(key);
        return resource?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Queue an announcement on the window's automation peer. Used for ghost
    /// text outside any traversable element (Timer, ConnectString) where focus
    /// events would not fire.
    /// </summary>
    private void RaiseNotification(string message, string activityId)
    {
        // Empty messages are dropped, so an unresolved resource key produces no announcement at
        // all.
        if (string.IsNullOrEmpty(message))
            return;

        // Calls from other threads re-post themselves to the UI dispatcher with the same arguments
        // and return, so the peer is only touched on the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => RaiseNotification(message, activityId));
            return;
        }

        var window = System.Windows.Window.GetWindow(this);
        // A control not yet hosted in a window has nowhere to raise the event, so the message is
        // discarded.
        if (window is null) return;

        // Reuses the window's existing automation peer, or creates one if none exists yet.
        var peer = UIElementAutomationPeer.FromElement(window) ??
                   UIElementAutomationPeer.CreatePeerForElement(window);
        if (peer is null) return;

        peer.RaiseNotificationEvent(
            System.Windows.Automation.AutomationNotificationKind.Other,
            System.Windows.Automation.AutomationNotificationProcessing.ImportantMostRecent,
            message,
            activityId);
    }

    /// <summary>
    /// Walks the visual tree finding a UIElement whose AutomationId matches.
    /// </summary>
    private static System.Windows.UIElement? FindByAutomationId(DependencyObject root, string automationId)
    {
        // Same depth-first pre-order walk as FindFocusableButton. It returns the first UIElement
        // whose AutomationId equals the given string exactly.
        var childCount = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is System.Windows.UIElement element &&
                System.Windows.Automation.AutomationProperties.GetAutomationId(element) == automationId)
                return element;

            if (FindByAutomationId(child, automationId) is { } found)
                return found;
        }
        return null;
    }
    
    public bool IsFavVisible { get; private set; }

    public void ShowFavouritePage(bool skipAnimation)
    {
        // The skip path hides the list at once and runs the transition with a 0 offset, so only
        // opacity fades over 150 ms. It does not check IsFavVisible, so it always runs.
        if (skipAnimation)
        {
            FrameContainerList.Visibility = System.Windows.Visibility.Hidden;
            AnimationHelper.SlideDownAndFade(FrameContainerFav, FrameContainerList, 0, 150, () =>
            {
                Console.WriteLine("Transition complete.");
            });

            FavouriteServers.Visibility = System.Windows.Visibility.Visible;
            IsFavVisible = true;
            IsListVisible = false;
            _favouriteServersPage.FocusInitialElement();
            return;
        }

        // The favourites frame is made visible before the already-visible check, so both paths
        // below leave it visible.
        FavouriteServers.Visibility = System.Windows.Visibility.Visible;
        // When favourites is already showing, no animation runs and focus is simply moved into it
        // again.
        if (IsFavVisible)
        {
            _favouriteServersPage.FocusInitialElement();
            return;
        }

        IsFavVisible = true;
        IsListVisible = false;

        // With offset 40, favourites moves from Y=40 up to 0 while the list moves from 0 to -40,
        // both over 150 ms with fades.
        AnimationHelper.SlideDownAndFade(FrameContainerFav, FrameContainerList, 40, 150, () =>
        {
            Console.WriteLine("Transition complete.");
        });
        // Focus is requested right away, not in the completion callback, so it lands while the
        // animation is still running.
        _favouriteServersPage.FocusInitialElement();
    }

    public void ShowServersListPage(bool skipAnimation)
    {
        // Mirrors ShowFavouritePage, except that it does not touch the favourites frame's own
        // Visibility.
        if (skipAnimation)
        {
            FrameContainerFav.Visibility = System.Windows.Visibility.Hidden;
            AnimationHelper.SlideAndFade(FrameContainerList, FrameContainerFav, 0, 150, () =>
            {
                Console.WriteLine("Transition complete.");
            });

            IsListVisible = true;
            IsFavVisible = false;
            _serversListPage.FocusInitialElement();
            return;
        }
        
        if (IsListVisible)
        {
            _serversListPage.FocusInitialElement();
            return;
        }
        
        IsListVisible = true;
        IsFavVisible = false;

        // SlideAndFade runs opposite to SlideDownAndFade. With offset 40, the list enters from
        // Y=-40 down to 0 while favourites moves from 0 to 40.
        AnimationHelper.SlideAndFade(FrameContainerList, FrameContainerFav, 40, 150, () =>
        {
            Console.WriteLine("Transition complete.");
        });
        _serversListPage.FocusInitialElement();
    }

    public void OnNavigatedTo(object? parameter)
    {
        // Only a List<string> parameter is acted on; any other parameter, including null, leaves
        // the view model untouched.
        if (parameter is List<string> params1)
        {
            // The list is cleared before adding, so CheckRequestServers sees exactly the navigated
            // list and never leftovers from an earlier visit.
            _viewModel.ServersAdded.Clear();
            _viewModel.ServersAdded.AddRange(params1);
            _viewModel.CheckRequestServers();
        }
    }

    public static class AnimationHelper
    {
        /// <summary>
        /// The shown element slides from -offsetY to 0 and fades 0 to 1. The hidden one slides from
        /// 0 to offsetY and fades 1 to 0. All four animations share one duration and easing.
        /// Callers here pass 150 ms, overriding the 1500 ms default.
        /// </summary>
        public static void SlideAndFade(
            FrameworkElement elementToShow,
            FrameworkElement elementToHide,
            double offsetY,
            double durationMs = 1500,
            Action? onComplete = null)
        {
            // Ensure each element has a TranslateTransform
            EnsureTranslateTransform(elementToShow);
            EnsureTranslateTransform(elementToHide);

            // These casts rely on EnsureTranslateTransform having installed a TranslateTransform
            // where none was present.
            var translateShow = (System.Windows.Media.TranslateTransform)elementToShow.RenderTransform;
            var translateHide = (System.Windows.Media.TranslateTransform)elementToHide.RenderTransform;

            // Shared easing for all four animations.
            var easing = new CubicEase { EasingMode = EasingMode.EaseInOut };

            // Animate TranslateTransform (Y)
            var translateAnimShow = new DoubleAnimation();
            translateAnimShow.From = -offsetY;
            translateAnimShow.To = 0;
            translateAnimShow.Duration = System.TimeSpan.FromMilliseconds(durationMs);
            translateAnimShow.EasingFunction = easing;

            var translateAnimHide = new DoubleAnimation();
            translateAnimHide.From = 0;
            translateAnimHide.To = offsetY;
            translateAnimHide.Duration = System.TimeSpan.FromMilliseconds(durationMs);
            translateAnimHide.EasingFunction = easing;

            // Animate Opacity
            var opacityShow = new DoubleAnimation();
            opacityShow.From = 0;
            opacityShow.To = 1;
            opacityShow.Duration = System.TimeSpan.FromMilliseconds(durationMs);
            opacityShow.EasingFunction = easing;

            var opacityHide = new DoubleAnimation();
            opacityHide.From = 1;
            opacityHide.To = 0;
            opacityHide.Duration = System.TimeSpan.FromMilliseconds(durationMs);
            opacityHide.EasingFunction = easing;

            // Completion is attached only to the hide-translation animation. Because all four
            // animations share a duration, they finish together, and the hidden element is then
            // collapsed to Hidden before onComplete runs.
            translateAnimHide.Completed += (s, e) =>
            {
                elementToHide.Visibility = Visibility.Hidden;
                onComplete?.Invoke();
            };

            // Start animations
            elementToShow.Visibility = Visibility.Visible;
            // Each animation has an explicit From, so calling again mid-transition restarts it
            // from those start values instead of the current position.
            translateShow.BeginAnimation(TranslateTransform.YProperty, translateAnimShow);
            elementToShow.BeginAnimation(OpacityProperty, opacityShow);
            translateHide.BeginAnimation(TranslateTransform.YProperty, translateAnimHide);
            elementToHide.BeginAnimation(OpacityProperty, opacityHide);
        }

        /// <summary>
        /// Mirror of SlideAndFade in the other direction: the shown element rises from +offsetY to
        /// 0 and the hidden one moves from 0 to -offsetY.
        /// </summary>
        public static void SlideDownAndFade(
            FrameworkElement elementToShow,
            FrameworkElement elementToHide,
            double offsetY,
            double durationMs = 1500,
            Action onComplete = null)
        {
            // Ensure each element has a TranslateTransform
            EnsureTranslateTransform(elementToShow);
            EnsureTranslateTransform(elementToHide);

            var translateShow = (System.Windows.Media.TranslateTransform)elementToShow.RenderTransform;
            var translateHide = (System.Windows.Media.TranslateTransform)elementToHide.RenderTransform;

            // Shared easing for all four animations.
            var easing = new CubicEase { EasingMode = EasingMode.EaseInOut };

            // Animate TranslateTransform (Y)
            var translateAnimShow = new DoubleAnimation
            {
                From = offsetY,
                To = 0,
                Duration = System.TimeSpan.FromMilliseconds(durationMs),
                EasingFunction = easing
            };

            var translateAnimHide = new DoubleAnimation
            {
                From = 0,
                To = -offsetY,
                Duration = System.TimeSpan.FromMilliseconds(durationMs),
                EasingFunction = easing
            };

            // Animate Opacity
            var opacityShow = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = System.TimeSpan.FromMilliseconds(durationMs),
                EasingFunction = easing
            };

            var opacityHide = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = System.TimeSpan.FromMilliseconds(durationMs),
                EasingFunction = easing
            };

            // As in SlideAndFade, only the hide translation's completion hides the element and
            // runs the callback.
            translateAnimHide.Completed += (s, e) =>
            {
                elementToHide.Visibility = System.Windows.Visibility.Hidden;
                onComplete?.Invoke();
            };

            // Start animations
            elementToShow.Visibility = Visibility.Visible;
            translateShow.BeginAnimation(TranslateTransform.YProperty, translateAnimShow);
            elementToShow.BeginAnimation(OpacityProperty, opacityShow);
            translateHide.BeginAnimation(TranslateTransform.YProperty, translateAnimHide);
            elementToHide.BeginAnimation(OpacityProperty, opacityHide);
        }

        /// <summary>
        /// Any other RenderTransform is replaced by a fresh TranslateTransform. An existing
        /// TranslateTransform is kept, so the next animation reuses that same object.
        /// </summary>
        private static void EnsureTranslateTransform(UIElement element)
        {
            if (!(element.RenderTransform is System.Windows.Media.TranslateTransform))
            {
                element.RenderTransform = new System.Windows.Media.TranslateTransform();
            }
        }
    }
}
