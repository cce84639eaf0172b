/*
 * Shows the activation codes reported by the auth service, lets the user pick one and activates
 * it. Initialize subscribes to auth-state and navigation messages. Each navigation to the
 * code-selection page refreshes the service's codes and copies them into Codes. SelectCode marks
 * one code and enables ActivateCommand, which may ask for confirmation, stores the code with its
 * remaining seconds and switches the state to Authenticated. A Forbidden state closes the statuses
 * dialog, and language changes are passed on to every listed code.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.ObjectModel;
using beltetro.ellaLin.Core;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Dialogs;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.ViewModels;

public partial class PostAuthSelectCodeViewModel : ObservableObject
{
    #region Variables

    private readonly IAuthService _authService = ServiceLocator.AuthService;
    private ActivationCode? _selectedCode;

    #endregion

    #region Properties

    public ObservableCollection<ActivationCode> Codes { get; } = new();
    public IRelayCommand CopyToClipboardCommand { get; }
    public IAsyncRelayCommand ActivateCommand { get; }

    #endregion

    #region Constructor, destructor

    public PostAuthSelectCodeViewModel()
    {
        // The messenger throws if a recipient registers twice for the same message type, so the
        // check keeps repeated construction paths from failing.
        if (!WeakReferenceMessenger.Default.IsRegistered<LanguageChangedMessage>(this))
        {
            WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, OnLanguageChanged);
        }

        CopyToClipboardCommand = new RelayCommand<string>(CopyToClipboardExecute);
        ActivateCommand = new AsyncRelayCommand(ActivateExecuteAsync, CanActivateExecute);
    }

    #endregion

    #region Public and private methods

    /// <summary>
    /// Call once per instance: these registrations have no IsRegistered guard, so a second call
    /// would make the messenger throw.
    /// </summary>
    public void Initialize()
    {
        WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(
            this,
            OnAuthStateChanged
        );
        WeakReferenceMessenger.Default.Register<NavigatedMessage>(this, OnNavigated);
    }

    /// <summary>
    /// A null argument is ignored and keeps the previous selection; otherwise every listed code is
    /// cleared first, so the passed code ends up as the only selected one in Codes.
    /// </summary>
    public void SelectCode(ActivationCode? code)
    {
        if (code != null)
        {
            foreach (var item in Codes)
            {
                item.IsSelected = false;
            }
            
            code.IsSelected = true;
            _selectedCode = code;
            // Re-runs CanActivateExecute, which is true once a code is stored.
            ActivateCommand.NotifyCanExecuteChanged();
        }
    }

    private void CopyToClipboardExecute(string? code)
    {
        System.Windows.Clipboard.SetText(code ?? string.Empty);
    }

    private async Task ActivateExecuteAsync()
    {
        if (_selectedCode == null)
            return;

        // Example: the chosen code is not yet activated and another listed code is activated and
        // unselected, so the user is asked to confirm. Picking an already activated code skips the
        // dialog.
        if (!_selectedCode.IsActivated &&
            Codes.Any(c => c != null && c.IsActivated && !c.IsSelected))
        {
            var result = await DialogLocator.AttentionDialog.ShowAsync(new CustomDialogParams
            {
                Title = System.Windows.Application.Current.TryFindResource("ActiveSubscriptionsTitle")?.ToString() ?? string.Empty,
                Description = System.Windows.Application.Current.TryFindResource("ActivateNewSubscriptionDescription")?.ToString() ?? string.Empty,
                PrimaryButtonText = System.Windows.Application.Current.TryFindResource("ActivateString")?.ToString() ?? string.Empty,
                SecondaryButtonText = System.Windows.Application.Current.TryFindResource("SelectAnotherString")?.ToString() ?? string.Empty
            });

            // Any result other than Okay, such as choosing to select another code, leaves the auth
            // state untouched.
            if (result.OperationResult != OperationResult.Okay)
                return;
        }

        // The statuses dialog task is discarded, so the steps below run at once instead of waiting
        // for the dialog.
        _ = DialogLocator.StatusesDialog.ShowAsync(false);
        // The cast truncates the remaining time to whole seconds, e.g. 90.7 s is stored as 90.
        _authService.SetSavedCode(_selectedCode.Code, (long)_selectedCode.RemainingTimeSpan.TotalSeconds);
        ServiceLocator.AuthService.SetState(AuthState.Authenticated);
        // The email is sent to settings before it is cleared on the next line, so this order must
        // hold.
        WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("UserEmail", ServiceLocator.AuthService.LastEnteredEmail));
        ServiceLocator.AuthService.LastEnteredEmail = string.Empty;
    }

    private void OnLanguageChanged(object recipient,
        LanguageChangedMessage message)
    {
        foreach (var code in Codes)
        {
            code.OnLanguageChanged();
        }
    }

    private bool CanActivateExecute()
    {
        return _selectedCode != null;
    }

    private void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
    {
        var logger = ServiceLocator.Logger;
        // Logs both the state name and its numeric value.
        logger.LogInformation($"New auth state: {message.CurrentState.ToString()}|{(int)message.CurrentState}");

        if (message.CurrentState == AuthState.Forbidden)
        {
            ProviderLocator.SynchronizationContextProvider.Run(() =>
            {
                DialogLocator.StatusesDialog.Dismiss();
            });
        }
    }

    private void OnNavigated(object recipient, NavigatedMessage message)
    {
        if (message.Page == PagesEnum.PostAuthCodesSelect)
        {
            // Other pages are ignored. For this page the list is rebuilt from the refreshed
            // service list, so stale entries do not remain.
            _authService.UpdateAvailableCodes(false);
            Codes.Clear();
            foreach (var code in _authService.AvailableCodes)
            {
                Codes.Add(code);
            }
        }
    }

    #endregion
}
