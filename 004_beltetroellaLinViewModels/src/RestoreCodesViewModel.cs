/*
 * Runs the screen that restores codes by email as a small state machine over RecoverCodesState. A
 * valid address moves Default to SentPin and asks the auth service to mail a pin. The enter-pin
 * command moves to EnterPin, and a pin the service accepts moves to Done, publishes the address as
 * the UserEmail setting and merges the service's available codes into the subscription view
 * model's list. Go-back walks these states one step backward, and confirming the not-found dialog
 * returns to Default.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Helpers;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;
using System.Windows;

namespace beltetro.ellaLin.ViewModels
{
    public class RestoreCodesViewModel : ObservableObject
    {
        private string _email;
        private RecoverCodesState _recoverCodesState = RecoverCodesState.Default;
        /// <summary>
        /// Guard that makes CodeCompletedExecuteAsync ignore any further pin while one check is
        /// still being awaited.
        /// </summary>
        private bool _isCodeChecking;
        private bool _isErrorVisible;
        private bool _isEmailErrorVisible;
        /// <summary>
        /// True when no email is saved or the saved email differs from the one the pin was sent to.
        /// It is passed to the pin check and reset once a check returns.
        /// </summary>
        private bool _isNewEmail;
        private bool _checking;

        public RestoreCodesViewModel()
        {
            // The restore command is enabled only for non-blank email, and the Email setter
            // re-evaluates this on every change.
            RestoreCodesCommand = new AsyncRelayCommand(RestoreCodesExecuteAsync, CanRestoreCodesExecute);
            NotFoundEmailCommand = new AsyncRelayCommand(NotFoundEmailExecuteAsync);
            EnterPinCodeCommand = new RelayCommand(EnterPinCodeExecute);

            CodeCompletedCommand = new AsyncRelayCommand<string>(CodeCompletedExecuteAsync);
            GoBackCommand = new RelayCommand(GoBackExecute);
        }

        #region Commands

        public IRelayCommand RestoreCodesCommand { get; }

        public IRelayCommand NotFoundEmailCommand { get; }

        public IRelayCommand EnterPinCodeCommand { get; }

        public IRelayCommand CodeCompletedCommand { get; }

        public IRelayCommand GoBackCommand { get; }

        #endregion

        #region Properties

        public bool IsErrorVisible
        {
            get => _isErrorVisible;
            set
            {
                if (SetProperty(ref _isErrorVisible, value))
                {
                    // Showing the error turns Checking off and hiding it turns Checking on. An
                    // assignment that does not change the value leaves Checking as it is.
                    Checking = !value;
                }
            }
        }

        public RecoverCodesState RecoverCodesState
        {
            get => _recoverCodesState;
            set => SetProperty(ref _recoverCodesState, value);
        }

        public string Email
        {
            get => _email;
            set
            {
                if (SetProperty(ref _email, value))
                {
                    RestoreCodesCommand.NotifyCanExecuteChanged();
                    IsEmailErrorVisible = false;
                }
            }
        }

        /// <summary>
        /// Set when a restore was asked for with an address that is no email; any edit clears it.
        /// </summary>
        public bool IsEmailErrorVisible
        {
            get => _isEmailErrorVisible;
            private set => SetProperty(ref _isEmailErrorVisible, value);
        }

        public bool Checking
        {
            get => _checking;
            set => SetProperty(ref _checking, value);
        }

        #endregion

        #region Actions

        private bool CanRestoreCodesExecute()
        {
            return !string.IsNullOrWhiteSpace(Email);
        }

        private async Task RestoreCodesExecuteAsync()
        {
            // An invalid address leaves the state unchanged, sends nothing and shows the email
            // error, though the command stays enabled for any non-blank text.
            if (Email is string email && ValidationHelper.IsEmail(email))
            {
                // transends to another ui
                RecoverCodesState = RecoverCodesState.SentPin;

                // app request
                var oldEmail = SettingsProvider.Instance.GetSetting<string>("UserEmail", null);
                // Equals is ordinal and case-sensitive, so a saved address that differs only in
                // letter case counts as new.
                _isNewEmail = string.IsNullOrWhiteSpace(oldEmail) || !oldEmail.Equals(email);
                // The state has already switched to SentPin before this request is awaited, so the
                // view changes without waiting for the send to finish.
                await ServiceLocator.AuthService.SendCodeToEmailAsync(email);
            }
            else
            {
                IsEmailErrorVisible = true;
            }
        }

        private async Task NotFoundEmailExecuteAsync()
        {
            var result = await DialogLocator.NotFoundEmailDialog.ShowAsync().ConfigureAwait(true);
            // Any dialog result other than OK keeps the current state.
            if (result.OperationResult == OperationResult.OK)
            {
                RecoverCodesState = RecoverCodesState.Default;
            }
        }

        private void EnterPinCodeExecute()
        {
            RecoverCodesState = RecoverCodesState.EnterPin;
        }

        private async Task CodeCompletedExecuteAsync(string pin)
        {
            if (_isCodeChecking)
            {
                return;
            }

            // A blank pin or email ends the call without a check and without setting the guard.
            if (!string.IsNullOrWhiteSpace(pin) && !string.IsNullOrWhiteSpace(Email))
            {
                _isCodeChecking = true;
                try
                {
                    Checking = true;
                    var isValidPin = await ServiceLocator
                        .AuthService
                        .CheckPinCodeAsync(pin, Email, _isNewEmail);

                    // Checking is reset when the check returns; if it throws, the finally
                    // block releases the guard and resets Checking.
                    Checking = false;
                    _isNewEmail = false;

                    if (isValidPin)
                    {
                        // The accepted address is broadcast as the new UserEmail setting before
                        // the state moves to Done.
                        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("UserEmail", Email));
                        RecoverCodesState = RecoverCodesState.Done;

                        var codes = ViewModelLocator
                            .SubscriptionViewModel
                            .Codes;

                        // Only codes whose Code is not already in the list are taken, compared
                        // ordinally. ToList completes this filtering over codes before the loop
                        // below adds to that same collection.
                        var newCodes = ServiceLocator
                            .AuthService
                            .AvailableCodes
                            .Where(code => !codes.Any(c => c.Code.Equals(code.Code,
                                StringComparison.Ordinal)))
                            .ToList();

                        foreach (var code in newCodes)
                        {
                            codes.Add(code);
                        }
                    }
                }
                finally
                {
                    Checking = false;
                    _isCodeChecking = false;
                }
            }
        }

        private void GoBackExecute()
        {
            // Steps back one state. Default, and any other value, maps to Default.
            RecoverCodesState = RecoverCodesState switch
            {
                RecoverCodesState.SentPin => RecoverCodesState.Default,
                RecoverCodesState.EnterPin => RecoverCodesState.SentPin,
                RecoverCodesState.Done => RecoverCodesState.EnterPin,
                _ => RecoverCodesState.Default,
            };
        }

        #endregion
    }
}
