/*
 * Drives the sign-in screen. Initialize registers for status, auth-state and navigation messages
 * and creates both commands, which stay null until then. Signing in passes InputText to the auth
 * service. Progress and results come back as StatusChangedMessage. That handler sets IsSigningIn,
 * Status and StatusMessage, and on errors may show an attention dialog or a status error dialog.
 * Navigating to the promo-code page either fills in a supplied activation code and starts sign-in,
 * or resets the form.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Dialogs;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Core;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.ViewModels
{
    public class AuthViewModel : ObservableObject
    {
        #region Fields

        private string _inputText = string.Empty;
        private string _statusMessage = string.Empty;
        private StatusType _status;
        private bool _isSigningIn;

        #endregion

        #region Public methods

        public void Initialize()
        {
            WeakReferenceMessenger.Default.Register<StatusChangedMessage>(this, OnStatusChanged);
            WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(this, OnAuthStateChanged);
            WeakReferenceMessenger.Default.Register<NavigatedMessage>(this, OnNavigated);

            // CanSignInExecute depends on InputText and IsSigningIn. Both setters call
            // NotifyCanExecuteChanged, so the button state follows them.
            SignInCommand = new AsyncRelayCommand(SignInExecuteAsync, CanSignInExecute);
            SkipCommand = new RelayCommand(SkipExecute);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Null until Initialize runs. The property setters use ?. so they can change before the
        /// commands exist.
        /// </summary>
        public IRelayCommand? SignInCommand { get; private set; }
        public IRelayCommand? SkipCommand { get; private set; }

        public bool IsSigningIn
        {
            get => _isSigningIn;
            set
            {
                if (SetProperty(ref _isSigningIn, value))
                    SignInCommand?.NotifyCanExecuteChanged();
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public StatusType Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        public string InputText
        {
            get => _inputText;
            set
            {
                if (SetProperty(ref _inputText, value))
                    SignInCommand?.NotifyCanExecuteChanged();
            }
        }

        #endregion

        #region Command methods

        /// <summary>
        /// The IsSigningIn flag is not set here. It follows incoming status messages and is cleared
        /// on Expired or Failed auth states and on navigation to DeviceAuthorization.
        /// </summary>
        private async Task SignInExecuteAsync() => 
            await ServiceLocator.AuthService.AuthorizeAsync(InputText);

        private bool CanSignInExecute() =>
            !string.IsNullOrWhiteSpace(InputText) &&
            !IsSigningIn;

        #endregion

        #region Events methods

        private void OnStatusChanged(object recipient, StatusChangedMessage message)
        {
#pragma warning disable CS4014

            // All property changes and dialogs for a status update run inside work handed to the
            // synchronization context provider.
            ProviderLocator.SynchronizationContextProvider.Run(async () =>
            {
                // When a sign-in is just starting (the flag goes from false to true), the incoming
                // status is adopted even if the current status is Error. This is the main way an
                // earlier Error gets replaced.
                if (!IsSigningIn && message.IsSigningIn)
                {
                    Status = message.Status;
                }

                IsSigningIn = message.IsSigningIn;

                // An Error status persists. While Status is Error, non-error messages clear
                // StatusMessage but leave Status as it is. An incoming error also clears the text
                // here; it may be set again below.
                if (Status != StatusType.Error && message.Status != StatusType.Error)
                {
                    Status = message.Status;

                    var statusMessage = message.Messages.FirstOrDefault() ?? string.Empty;
                    // ProgressOnly messages get the localized loading text and a space in front.
                    // For example, "Loading" and "Connecting" become "Loading Connecting". If the
                    // resource is missing, the result starts with a single space.
                    if (message.ProgressStatusType == ProgressStatusType.ProgressOnly)
                        statusMessage =
                            $"{Application.Current.TryFindResource("LoadingString")?.ToString() ?? string.Empty} {statusMessage}";

                    StatusMessage = statusMessage;
                }
                else
                {
                    StatusMessage = string.Empty;
                }
                
                // Error handling needs at least one message, because Messages[0] serves as the
                // title or inline text.
                if (message.Status == StatusType.Error && message.Messages.Any())
                {
                    if (message.ProgressStatusType == ProgressStatusType.Full)
                    {
                        // A Full error that needs a modal shows the attention dialog. Only an Ok
                        // result acts on it.
                        if (message.NeedToShowModal)
                        {
                            var fallbackMessage =
                                Application.Current.TryFindResource("CodeExpirationString")?.ToString() 
                                ?? "Your VPN connection has been suspended. To resume secure Internet access, purchase a new code and log in.";
                            var parameters = new CustomDialogParams
                            {
                                Title = message.Messages[0],
                                Description = fallbackMessage,
                                PrimaryButtonText = Application.Current.TryFindResource("BuyNewCodeString")?.ToString() ?? "Buy New Code",
                                SecondaryButtonText = Application.Current.TryFindResource("CloseString")?.ToString() ?? "Close",
                            };
                            
                            var result = await DialogLocator.AttentionDialog.ShowAsync(parameters);

                            switch (result.OperationResult)
                            {
                                case OperationResult.Ok:
                                    var langCode = SettingsProvider.Instance.GetSetting<string>("CurrentLanguage");
                                    const string vpnServicesPage = "order/vpn/";
                                    // Builds a language-prefixed path. For example,
                                    // "CurrentLanguage" = "en" gives "en/order/vpn/".
                                    var endpoint = $"{langCode}/{vpnServicesPage}";
                                    ProviderLocator.UrlProvider.NavigateTo(endpoint);
                                    break;
                            }
                        }
                        else
                        {
                            // A Full error without a modal restores the first message inline,
                            // after the branch above has cleared it.
                            Status = StatusType.Error;
                            StatusMessage = message.Messages[0];
                        }
                    }
                    else if (SettingsProvider.Instance.GetSetting("ServerUpdatedInBackground", true) &&
                             message.IsAuthError)
                    {
                        // Non-Full auth errors open the error dialog only when the
                        // "ServerUpdatedInBackground" setting is true, or absent, which defaults
                        // to true. The second and third messages are optional and fall back to
                        // empty strings.
                        await DialogLocator.StatusErrorDialog.ShowAsync(new StatusErrorDialogParams
                        {
                            Title = message.Messages[0],
                            ErrorStatusType = message.ErrorStatusType,
                            FirstErrorMessage = message.Messages.ElementAtOrDefault(1) ?? string.Empty,
                            SecondErrorMessage = message.Messages.ElementAtOrDefault(2) ?? string.Empty,
                            Endpoint = message.Endpoint,
                            StatusCode = message.StatusCode,
                            RequestId = message.RequestId,
                            ServerReply = message.ServerReply
                        });

                    }
                }
            });
        }

        private void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
        {
            switch (message.CurrentState)
            {
                case AuthState.Expired:
                case AuthState.Failed:
                    // Failure or expiry ends the signing-in state so the sign-in command can be
                    // used again. Other states are ignored.
                    ProviderLocator.SynchronizationContextProvider.Run(() => IsSigningIn = false);
                    break;
            }
        }

        private void OnNavigated(object recipient, NavigatedMessage message)
        {
            switch (message.Page)
            {
                case PagesEnum.DeviceAuthorization:
                    // This is cleared directly on the calling thread, unlike the
                    // provider-dispatched updates elsewhere.
                    IsSigningIn = false;
                    break;
                case PagesEnum.ApplyPromoCode:
                    if (message.Parameter is ActivationCode code)
                    {
                        // InputText is set before executing, so sign-in uses the supplied code.
                        // Any other parameter resets the form to a neutral, empty state.
                        InputText = code.Code;
                        SignInCommand?.Execute(null);
                    }
                    else
                    {
                        Status = StatusType.Neutral;
                        StatusMessage = string.Empty;
                        InputText = string.Empty;
                    }
                    break;
            }
        }

        private void SkipExecute()
        {
            // Only delegates to the auth service. No local state is changed here.
            ServiceLocator.AuthService.SkipAuth();
        }

        #endregion
    }
}
