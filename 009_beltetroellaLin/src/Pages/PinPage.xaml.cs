/*
 * Drives the PIN entry page. It watches the shared PIN view model, and when an error is present
 * and no sign-in is running, it announces the error to assistive technology, clears the entered
 * code and schedules the input box to regain focus. A one-shot timer performs that refocus, with
 * the caret at the end of the text. A modal overlay opens from a button and closes on its own
 * close request or on a click outside its content.
 */
using beltetro.ellaLin.Controls;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Services;
using beltetro.ellaLin.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace beltetro.ellaLin.Pages;

public partial class PinPage : UserControl
{
    private readonly INavigationService? _navigationService;
    private readonly Models.Interfaces.IAuthService _authService = ServiceLocator.AuthService;
    private bool _isCheckingPin;
    /// <summary>
    /// One-shot timer: each tick stops it and HandleError restarts it, so a burst of errors within
    /// 250 ms yields a single refocus.
    /// </summary>
    private readonly DispatcherTimer _refocusTimer;

    public PinPage()
    {
        _navigationService = NavigationServiceFactory.Get();

        InitializeComponent();
        _refocusTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _refocusTimer.Tick += OnRefocusTimerTick;

        // Subscribe to ViewModel property changes to handle errors
        ViewModelLocator.PinCodeViewModel.PropertyChanged += OnPinViewModelPropertyChanged;
        InputBox.GotKeyboardFocus += OnInputBoxGotKeyboardFocus;
        EmailTroubleModal.CloseRequested += (_, _) => ModalOverlay.Visibility = Visibility.Collapsed;
    }

    private void OnRefocusTimerTick(object? sender, EventArgs e)
    {
        _refocusTimer.Stop();

        // The page may have been hidden or the box disabled during the delay; in that case nothing
        // is focused.
        if (!IsVisible || !InputBox.IsEnabled)
            return;

        InputBox.Focus();
        Keyboard.Focus(InputBox);
        // A zero-length selection at the text length puts the caret after the last character, e.g.
        // text "12" gives Select(2, 0); null text gives position 0.
        InputBox.Select(InputBox.Text?.Length ?? 0, 0);
    }

    private void OnInputBoxGotKeyboardFocus(object? sender, KeyboardFocusChangedEventArgs e)
    {
        // Mouse clicks keep the caret where the user clicked; only focus reached by keyboard, such
        // as tabbing, moves the caret to the end.
        if (InputManager.Current.MostRecentInputDevice is not KeyboardDevice)
            return;

        InputBox.Select(InputBox.Text?.Length ?? 0, 0);
    }

    /// <summary>
    /// Handles PropertyChanged events from the ViewModel to detect error code updates.
    /// </summary>
    private void OnPinViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        var viewModel = ViewModelLocator.PinCodeViewModel;

        switch (e.PropertyName)
        {
            // An error set while sign-in is running is not announced here; it waits for the
            // IsSigningIn branch below.
            case nameof(viewModel.Error):
                // Handle null or empty error by not raising notification
                if (!string.IsNullOrEmpty(viewModel.Error) && !viewModel.IsSigningIn)
                    HandleError();
                break;

            // When sign-in ends with an error still present, the deferred error is handled now.
            case nameof(viewModel.IsSigningIn):
                // Check for errors when sign-in completes
                if (!viewModel.IsSigningIn && !string.IsNullOrEmpty(viewModel.Error))
                    HandleError();
                break;
        }
    }

    private void HandleError()
    {
        var viewModel = ViewModelLocator.PinCodeViewModel;

        // Direct notification without fallback
        RaiseNotification(viewModel.Error!, "pinStatus");

        // Clear the input field
        viewModel.Code = string.Empty;
        // Stop before Start resets the 250 ms countdown rather than leaving an earlier one
        // running.
        _refocusTimer.Stop();
        _refocusTimer.Start();
    }

    private void RaiseNotification(string message, string activityId)
    {
        if (string.IsNullOrEmpty(message))
            return;

        // Automation peers are used on the UI thread; calls from other threads are queued to the
        // dispatcher and re-enter this method there.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => RaiseNotification(message, activityId));
            return;
        }

        var peer = UIElementAutomationPeer.FromElement(this) ?? UIElementAutomationPeer.CreatePeerForElement(this);
        // ImportantMostRecent asks screen readers to speak this at once and drop earlier pending
        // notifications with the same activity id.
        peer?.RaiseNotificationEvent(
            System.Windows.Automation.AutomationNotificationKind.Other,
            System.Windows.Automation.AutomationNotificationProcessing.ImportantMostRecent,
            message,
            activityId);
    }

    private void BackBtn(object sender, RoutedEventArgs e) => _navigationService?.GoBack();

    private void CloseBtn(object sender, RoutedEventArgs e) => _authService.SkipAuth();

    private void ModalOverlay_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (ModalContent is not null)
        {
            // Position is relative to the content's top-left corner, so a negative value or one
            // beyond its size lies outside; e.g. (-5, 20) closes the overlay, while (10, 20) on a
            // 300x200 panel keeps it open.
            var position = e.GetPosition(ModalContent);
            // Check if clicked outside the modal content
            if (position.X < 0
                || position.Y < 0
                || position.X > ModalContent.ActualWidth
                || position.Y > ModalContent.ActualHeight)
                ModalOverlay.Visibility = Visibility.Collapsed;
        }
    }

    private void OnEmailNotFoundClick(object sender, RoutedEventArgs e) =>
        ModalOverlay.Visibility =
            ModalOverlay.Visibility == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;
}
