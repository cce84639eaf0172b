/*
 * Code-behind for the recovery-code dialog, linking the pin box and the shared
 * RestoreCodesViewModel with navigation, focus and screen-reader announcements. Auth error codes
 * set the pin box error and the view model's IsErrorVisible; the view model's property
 * notifications then clear the pin, announce errors or focus the current step. Each of the three
 * close buttons returns to subscription settings and resets the view model to its email step.
 */
using beltetro.ellaLin.Controls;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Services;
using beltetro.ellaLin.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace beltetro.ellaLin.Modals
{
    public partial class RestoreCodesModal : UserControl
    {
        public RestoreCodesModal()
        {
            InitializeComponent();
            Loaded += OnLoaded;

            // ViewCodesButton shares the close handler, so viewing codes also leaves the dialog
            // and resets it.
            ViewCodesButton.Click += OnCloseClick;
            CloseButton.Click += OnCloseClick;
            CloseRightButton.Click += OnCloseClick;

            ServiceLocator.AuthService.ErrorCodeChanged += OnErrorCodeChanged;
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            // Get may return null; a missing navigation service is skipped rather than treated as
            // an error.
            NavigationServiceFactory.Get(NavigationKeys.RootNavigationService)?.NavigateTo<Pages.MainPage>();
            NavigationServiceFactory.Get(NavigationKeys.LeftNavigationService)?.NavigateTo<Pages.SettingsPage>(Application.Current.MainWindow, true, PagesEnum.Subscription);
            NavigationServiceFactory.Get(NavigationKeys.RightNavigationService)?.NavigateTo<Pages.SettingsPages.SubscriptionPage>(null, false, PagesEnum.Settings);

            if (Application.Current.MainWindow is MainWindow mainWindow)
            {
                mainWindow.AnimateContentSize(1030, 736);
            }

            var vm = ViewModelLocator.RestoreCodesViewModel;

            // The reset runs after navigation and returns the shared view model to the email step
            // with cleared input and flags.
            vm.RecoverCodesState = RecoverCodesState.EnterEmail;

            vm.Email = string.Empty;
            vm.IsErrorVisible = false;
            vm.Checking = false;

            PinCodeBox.Clear();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            PinCodeBox.HasErrorChanged += OnHasErrorChanged;

            ViewModelLocator.RestoreCodesViewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Each branch reacts only when its flag turns true; turning an error off triggers
            // nothing here.
            if (e.PropertyName == nameof(RestoreCodesViewModel.IsErrorVisible)
                && ViewModelLocator.RestoreCodesViewModel.IsErrorVisible)
            {
                PinCodeBox.Clear();
                AnnouncePinError();
            }
            else if (e.PropertyName == nameof(RestoreCodesViewModel.IsEmailErrorVisible)
                && ViewModelLocator.RestoreCodesViewModel.IsEmailErrorVisible)
            {
                AnnounceEmailError();
            }
            else if (e.PropertyName == nameof(RestoreCodesViewModel.RecoverCodesState))
            {
                FocusStageInitialElement(ViewModelLocator.RestoreCodesViewModel.RecoverCodesState);
            }
        }

        private void FocusStageInitialElement(RecoverCodesState state)
        {
            UIElement target = state switch
            {
                RecoverCodesState.CodeSent => EnterPinCodeButton,
                RecoverCodesState.EnterPinCode => PinCodeBox,
                _ => null
            };

            if (target == null) return;

            // Input priority runs after pending binding, layout and render work, so the new step's
            // visibility is applied before focusing; IsVisible is still checked in case the
            // element stayed hidden.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
            {
                if (!target.IsVisible) return;
                // The pin box focuses its first cell rather than the control itself.
                if (target is CustomPinCodeBox pinCodeBox)
                    pinCodeBox.FocusFirstCell();
                else
                {
                    target.Focus();
                    Keyboard.Focus(target);
                }
            }));
        }

        private void AnnounceEmailError()
        {
            var text = Application.Current.TryFindResource("InvalidEmailErrorString")?.ToString();
            if (string.IsNullOrEmpty(text)) return;
            // FromElement returns null when no automation peer exists yet, and then nothing is
            // announced.
            var peer = System.Windows.Automation.Peers.UIElementAutomationPeer.FromElement(EmailInput);
            // ImportantMostRecent lets a screen reader drop older queued notices with the same
            // activity id; email and pin use distinct ids, so neither replaces the other.
            peer?.RaiseNotificationEvent(
                System.Windows.Automation.AutomationNotificationKind.Other,
                System.Windows.Automation.AutomationNotificationProcessing.ImportantMostRecent,
                text,
                "restoreCodesEmailError");
        }

        private void AnnouncePinError()
        {
            var text = Application.Current.TryFindResource("InvalidPinCodeString")?.ToString();
            if (string.IsNullOrEmpty(text)) return;
            var peer = System.Windows.Automation.Peers.UIElementAutomationPeer.FromElement(PinCodeBox);
            peer?.RaiseNotificationEvent(
                System.Windows.Automation.AutomationNotificationKind.Other,
                System.Windows.Automation.AutomationNotificationProcessing.ImportantMostRecent,
                text,
                "restoreCodesPinError");
        }

        private void OnHasErrorChanged(object sender, System.EventArgs e)
        {
            // Any change of the pin box's error state hides the view model error.
            ViewModelLocator.RestoreCodesViewModel.IsErrorVisible = false;
        }

        private void OnCodeCompleted(object sender, string pin)
        {
            ViewModelLocator.RestoreCodesViewModel.CodeCompletedCommand.Execute(pin);
        }

        private void OnErrorCodeChanged(object sender, AuthErrorCode e)
        {
            PinCodeBox.HasError = e == AuthErrorCode.InvalidRecoverCodes;
            // Assigned after HasError, so even if setting HasError raises HasErrorChanged and
            // OnHasErrorChanged clears the flag, the final value matches the box; only
            // InvalidRecoverCodes shows the error, and any other code clears it.
            ViewModelLocator.RestoreCodesViewModel.IsErrorVisible = PinCodeBox.HasError;
        }
    }
}
