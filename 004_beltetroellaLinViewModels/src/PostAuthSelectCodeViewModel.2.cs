/*
 * Lets the user pick one of the activation codes offered after sign-in and activate it. The
 * constructor asks the auth service to refresh its codes, copies AvailableCodes into Codes, and
 * subscribes to language and auth-state messages. SelectCode marks one entry and enables
 * ActivateCommand. Activation saves the chosen code with a lifetime in seconds, sets the auth
 * state to Idle, sends the last entered email as the UserEmail setting and then clears it. The
 * status dialog opened during activation stays up until an AuthStateChangedMessage reports
 * Success.
 */
namespace beltetro.ellaLin.ViewModels;

using System.Collections.ObjectModel;
using System.Linq;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

using beltetro.ellaLin.Core;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Dialogs;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;

public class PostAuthSelectCodeViewModel : ObservableObject
{
	private readonly IAuthService _authService = ServiceLocator.AuthService;

	public PostAuthSelectCodeViewModel()
	{
		_authService.UpdateAvailableCodes(false);

		foreach (var code in _authService.AvailableCodes)
		{
			Codes.Add(code);
		}

		// The messenger throws if the same recipient registers twice for one message type, so each
		// registration is guarded by IsRegistered.
		if (!WeakReferenceMessenger.Default.IsRegistered<LanguageChangedMessage>(this))
		{
			WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, OnLanguageChanged);
		}

		if (!WeakReferenceMessenger.Default.IsRegistered<AuthStateChangedMessage>(this))
		{
			WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(this, OnAuthStateChanged);
		}

		this.CopyToClipboardCommand = new RelayCommand<string>(this.CopyToClipboardExecute);
		this.ActivateCommand = new AsyncRelayCommand(this.ActivateExecuteAsync, this.CanActivateExecute);
	}

	/// <summary>
	/// Filled once from AvailableCodes in the constructor; SelectCode, activation and the language
	/// handler all work on these same instances.
	/// </summary>
	public ObservableCollection<ActivationCode> Codes { get; } = [];
	public IRelayCommand CopyToClipboardCommand { get; }
	public IAsyncRelayCommand ActivateCommand { get; }
	/// <summary>
	/// Null until SelectCode receives a code, which keeps ActivateCommand disabled through
	/// CanActivateExecute.
	/// </summary>
	private ActivationCode? _selectedCode;

	/// <summary>
	///   Выбор кода.
	/// </summary>
	public void SelectCode(ActivationCode? code)
	{
		// A null argument leaves the current selection and every IsSelected flag untouched.
		if (code is null) return;

		// Clearing every flag first keeps at most one code marked selected, which
		// ActivateExecuteAsync relies on to tell the other codes from the chosen one.
		foreach (var c in Codes)
		{
			c.IsSelected = false;
		}

		code.IsSelected = true;
		_selectedCode = code;
		this.ActivateCommand.NotifyCanExecuteChanged();
	}

	/// <summary>
	///   Копирование в буфер.
	/// </summary>
	private void CopyToClipboardExecute(string code)
	{
		// Clipboard.SetText rejects null, so a null command parameter is written as an empty
		// string.
		System.Windows.Clipboard.SetText(code ?? string.Empty);
	}

	/// <summary>
	///   Активация кода.
	/// </summary>
	private async Task ActivateExecuteAsync()
	{
		if (this._selectedCode is null) return;

		// Confirmation is asked only when the chosen code is not yet activated while some other,
		// unselected code already is; choosing an already active code, or any code when none is
		// active, skips the dialog.
		if (!this._selectedCode.IsActivated && this.Codes.Any(c => c is not null && c.IsActivated && !c.IsSelected))
		{
			var result = await DialogLocator.AttentionDialog.ShowAsync(new CustomDialogParams
			{
				Title = System.Windows.Application.Current.TryFindResource("ActiveSubscriptionsTitle")?.ToString() ?? string.Empty,
				Description = System.Windows.Application.Current.TryFindResource("ActivateNewSubscriptionDescription")?.ToString() ?? string.Empty,
				PrimaryButtonText = System.Windows.Application.Current.TryFindResource("ActivateString")?.ToString() ?? string.Empty,
				SecondaryButtonText = System.Windows.Application.Current.TryFindResource("SelectAnotherString")?.ToString() ?? string.Empty
			});

			if (result.OperationResult is not OperationResult.PrimaryResult)
			{
				// Действие отменено пользователем
				return;
			}

			// Not awaited: the status dialog stays open while the code is saved and is closed
			// later by OnAuthStateChanged.
			_ = DialogLocator.StatusesDialog.ShowAsync(false);
			// After confirmation the lifetime is whole days plus one, in seconds: DaysRemaining 3
			// gives (3 + 1) * 86400 = 345600.
			this._authService.SetSavedCode(this._selectedCode.Code, (long)((this._selectedCode.DaysRemaining + 1) * 24 * 60 * 60));
			ServiceLocator.AuthService.SetState(AuthState.Idle);
			WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("UserEmail", ServiceLocator.AuthService.LastEnteredEmail));
			// Cleared only after it has been sent as the UserEmail setting, so the message still
			// carries the entered value.
			ServiceLocator.AuthService.LastEnteredEmail = string.Empty;
			return;
		}

		_ = DialogLocator.StatusesDialog.ShowAsync(false);
		// This branch uses the exact remaining time instead, truncated to whole seconds: 1 day 12
		// hours gives 129600.
		this._authService.SetSavedCode(this._selectedCode.Code, (long)this._selectedCode.RemainingTimeSpan.TotalSeconds);
		ServiceLocator.AuthService.SetState(AuthState.Idle);
		WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("UserEmail", ServiceLocator.AuthService.LastEnteredEmail));
		ServiceLocator.AuthService.LastEnteredEmail = string.Empty;
	}

	/// <summary>
	///   Обработчик смены языка.
	/// </summary>
	private void OnLanguageChanged(object recipient, LanguageChangedMessage message)
	{
		foreach (var code in Codes)
		{
			code.OnLanguageChanged();
		}
	}

	/// <summary>
	///   Проверка возможности активации кода.
	/// </summary>
	private bool CanActivateExecute()
	{
		return this._selectedCode is not null;
	}
	
	/// <summary>
	///   Обработчик смены статуса авторизации.
	/// </summary>
	private void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
	{
		// Если авторизация прошла успешно
		if (message.CurrentState is AuthState.Success)
		{
			// The dismissal is routed through SynchronizationContextProvider.Run rather than
			// called directly inside the message handler.
			ProviderLocator.SynchronizationContextProvider.Run(() =>
			{
				_ = DialogLocator.StatusesDialog.Dismiss();
			});
		}
	}
}
