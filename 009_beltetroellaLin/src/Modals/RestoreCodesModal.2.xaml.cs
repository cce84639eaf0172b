/*
 * Code-behind for the restore-codes modal, which copies the auth service's error code into the pin
 * box and the shared RestoreCodesViewModel. Every close button runs one handler. That handler
 * navigates away, resizes the main window and resets the view model, so the next opening starts
 * again at email entry.
 */
using System;
using beltetro.ellaLin.ViewModels;
using beltetro.ellaLin.Services;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Pages;
using System.Windows;
using System.Windows.Controls;

namespace beltetro.ellaLin.Modals
{
    public partial class RestoreCodesModal : UserControl
    {
        public RestoreCodesModal()
        {
            InitializeComponent();

            this.Loaded                 += OnLoaded;
            ViewCodesButton.Click       += OnCloseClick;
            CloseButton.Click           += OnCloseClick;
            CloseRightButton.Click      += OnCloseClick;

            ServiceLocator.AuthService.ErrorCodeChanged += OnErrorCodeChanged;
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            var backFromPopupNavigationService = NavigationServiceFactory.Get(NavigationKeys.BackFromPopup);
            var settingsNavigationService      = NavigationServiceFactory.Get(NavigationKeys.Settings);
            var subscriptionNavigationService  = NavigationServiceFactory.Get(NavigationKeys.Subscription);

            // Any of the three navigation services may be absent; a call is skipped when its
            // factory lookup returns null.
            backFromPopupNavigationService?.NavigateTo<MainPage>();
            settingsNavigationService?     .NavigateTo<SettingsPage>(Application.Current.MainWindow, true, PagesEnum.Manage);
            subscriptionNavigationService? .NavigateTo<Pages.SettingsPages.SubscriptionPage>(null, false, PagesEnum.ContactWithSupport);

            // The window is animated back to 1030 by 736 only when it is this app's MainWindow
            // type.
            if (Application.Current.MainWindow is MainWindow mainWindow)
                mainWindow.AnimateContentSize(1030, 736);

            var vm = ViewModelLocator.RestoreCodesViewModel;

            vm.RecoverCodesState = RecoverCodesState.EnterEmail;
            vm.Email = string.Empty;
            vm.IsErrorVisible = false;
            vm.Checking = false;

            PinCodeBox.Clear();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            PinCodeBox.HasErrorChanged += OnHasErrorChanged;
        }

        /// <summary>
        /// Any change to the pin box's error flag hides the view model's error message.
        /// </summary>
        private void OnHasErrorChanged(object sender, EventArgs e)
        {
            var vm = ViewModelLocator.RestoreCodesViewModel;
            vm.IsErrorVisible = false;
        }

        private void OnCodeCompleted(object sender, string pin)
        {
            var vm = ViewModelLocator.RestoreCodesViewModel;
            vm.CodeCompletedCommand.Execute(pin);
        }

        private void OnErrorCodeChanged(object sender, AuthErrorCode e)
        {
            // Only AuthErrorCode.BadCode marks the pin box as wrong; any other code clears the
            // mark.
            PinCodeBox.HasError   = e == AuthErrorCode.BadCode;

            var vm                = ViewModelLocator.RestoreCodesViewModel;
            // Set after HasError so the final visibility matches the pin box, even if its
            // HasErrorChanged handler hid the error in between.
            vm.IsErrorVisible     = PinCodeBox.HasError;
        }
    }
}
