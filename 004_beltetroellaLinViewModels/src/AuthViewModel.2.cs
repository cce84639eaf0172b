/*
 * Drives the sign-in screen by holding the entered code, a status with its text, and a signing-in
 * flag that gates the sign-in command. Initialize must run first, since it registers for status,
 * auth-state and navigation messages and creates both commands. Until then SignInCommand is null,
 * which is why the setters and navigation use ?. on it. Status messages are applied through the
 * synchronization context provider, updating the status text and, for errors, showing either a
 * code-expiry dialog or an error-details dialog. Navigating to the auth page with an activation
 * code fills the input and signs in at once, while navigating there without one clears the form.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Dialogs;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.ViewModels;

public class AuthViewModel : ObservableObject
{
    private StatusType _status;
    private bool _isSigningIn;

    public void Initialize()
    {
        WeakReferenceMessenger.Default.Register<StatusChangedMessage>(this, OnStatusChanged);
        WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(this, OnAuthStateChanged);
        WeakReferenceMessenger.Default.Register<NavigatedMessage>(this, OnNavigated);

        SignInCommand = new AsyncRelayCommand(SignInExecuteAsync, CanSignInExecute);
        SkipCommand = new RelayCommand(SkipExecute);
    }

    /// <summary>
    /// Null until Initialize runs.
    /// </summary>
    public IRelayCommand SignInCommand { get; private set; }
    public IRelayCommand SkipCommand { get; private set; }

    public bool IsSigningIn
    {
        get => _isSigningIn;
        set
        {
            if (SetProperty(ref _isSigningIn, value))
            {
                SignInCommand?.NotifyCanExecuteChanged();
            }
        }
    }

    private string _inputText = string.Empty;
    private string _statusMessage = string.Empty;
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
            {
                SignInCommand?.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Passes the current InputText to the auth service. IsSigningIn is not set here; it changes
    /// through status, auth-state and navigation messages.
    /// </summary>
    private async Task SignInExecuteAsync()
    {
        await ServiceLocator.AuthService.AuthorizeAsync(InputText);
    }

    /// <summary>
    /// Enabled only when the input has non-whitespace text and no sign-in is running. The InputText
    /// and IsSigningIn setters re-evaluate this check.
    /// </summary>
    private bool CanSignInExecute()
    {
        return !string.IsNullOrWhiteSpace(InputText) && !IsSigningIn;
    }

    private void OnStatusChanged(object recipient, StatusChangedMessage message)
    {
        ProviderLocator.SynchronizationContextProvider.Run(async () =>
        {
            // Takes the incoming status only at the moment signing-in starts, when the local flag
            // is false and the message's is true. This lets a fresh attempt replace an earlier
            // Error before the check below.
            if (!IsSigningIn && message.IsSigningIn)
            {
                Status = message.Status;
            }

            IsSigningIn = message.IsSigningIn;

            // An error already shown or arriving now skips the normal text update and blanks
            // StatusMessage. For example, a current Error with an incoming Success keeps Error and
            // clears the text, unless the start-of-sign-in step above reset it.
            bool isUpdateFailed = Status == StatusType.Error || message.Status == StatusType.Error;
            if (!isUpdateFailed)
            {
                Status = message.Status;

                string statusMessage = message.Messages.FirstOrDefault() ?? string.Empty;
                if (message.ProgressStatusType == ProgressStatusType.Loading)
                {
                    // Loading messages are prefixed with the LoadingString resource and a space.
                    // If the resource is missing, only a leading space remains.
                    statusMessage = Application.Current.TryFindResource("LoadingString")?.ToString() + " " + statusMessage;
                }

                StatusMessage = statusMessage;
            }
            else
            {
                StatusMessage = string.Empty;
            }

            // Only errors carrying at least one message reach the dialogs below, which use
            // Messages[0] as the title.
            if (message.Status == StatusType.Error && message.Messages.Any())
            {
                if (message.ProgressStatusType == ProgressStatusType.Notification)
                {
                    // A modal notification asks the user to buy a new code. A non-modal one shows
                    // the first message inline instead.
                    if (message.NeedToShowModal)
                    {
                        var result = await DialogLocator.AttentionDialog.ShowAsync(new CustomDialogParams()
                        {
                            Title = message.Messages[0],
                            Description =
                                Application.Current.TryFindResource("CodeExpirationString")?.ToString() ??
                                "Your VPN connection has been suspended. To resume secure Internet access, purchase a new code and log in.",
                            PrimaryButtonText = Application.Current.TryFindResource("BuyNewCodeString")?.ToString() ??
                                                "Buy New Code",
                            SecondaryButtonText = Application.Current.TryFindResource("CloseString")?.ToString() ??
                                                  "Close",
                        });

                        // The primary button opens the order page under the language code from
                        // settings; a code of en gives en/order/vpn/.
                        if (result.OperationResult == OperationResult.Yes)
                        {
                            string languageCode = SettingsProvider.Instance.GetSetting<string>("CurrentLanguage");
                            string url = @$"{languageCode}/order/vpn/";

                            ProviderLocator.UrlProvider.NavigateTo(url);
                        }
                    }
                    else
                    {
                        // Restores Error and the first message inline, overriding the blank text
                        // set above.
                        Status = StatusType.Error;
                        StatusMessage = message.Messages[0];
                    }
                }
                else
                {
                    // Other errors show the details dialog only for auth errors, and only while
                    // ServerUpdatedInBackground (true by default) is on. Messages at positions 1
                    // and 2 fill the two detail lines, or are empty when absent.
                    var isServerUpdateInBackground =
                        SettingsProvider.Instance.GetSetting("ServerUpdatedInBackground", defaultValue: true);

                    if (isServerUpdateInBackground && message.IsAuthError)
                    {
                        await DialogLocator.StatusErrorDialog.ShowAsync(
                            new StatusErrorDialogParams
                            {
                                Title = message.Messages[0],
                                ErrorStatusType = message.ErrorStatusType,
                                FirstErrorMessage = message.Messages.ElementAtOrDefault(1) ?? string.Empty,
                                SecondErrorMessage = message.Messages.ElementAtOrDefault(2) ?? string.Empty,
                                Endpoint = message.Endpoint,
                                StatusCode = message.StatusCode,
                                RequestId = message.RequestId,
                                ServerReply = message.ServerReply,
                            });
                    }
                }
            }
        });
    }

    private void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
    {
        switch (message.CurrentState)
        {
            // A successful authorization or a failed connection during auth both end the
            // signing-in state, which re-enables the command. Any other state leaves it as it is.
            case AuthState.Authorized:
            case AuthState.InternetConnectionFailedForAuth:
                ProviderLocator.SynchronizationContextProvider.Run(() => IsSigningIn = false);
                break;
        }
    }

    private void OnNavigated(object recipient, NavigatedMessage message)
    {
        switch (message.Page)
        {
            // Reaching the loading page clears the flag directly, without going through the
            // synchronization context provider.
            case PagesEnum.Loading:
                IsSigningIn = false;
                break;

            case PagesEnum.Auth:
                // Arriving with an activation code signs in with it immediately. Any other
                // parameter resets status, text and input to empty.
                if (message.Parameter is ActivationCode activationCode)
                {
                    InputText = activationCode.Code;
                    SignInCommand?.Execute(default);
                }
                else
                {
                    Status = StatusType.None;
                    StatusMessage = string.Empty;
                    InputText = string.Empty;
                }

                break;
        }
    }

    /// <summary>
    /// Hands over to the auth service without looking at the entered text.
    /// </summary>
    private void SkipExecute()
    {
        ServiceLocator.AuthService.SkipAuth();
    }
}
