/*
 * Backs the subscription page. It lists the activation codes held by the auth service, tracks
 * which one is selected, and handles code switching, copying and navigation. The constructor loads
 * the email, the codes and the saved selection once. Initialize must then be called to subscribe
 * to the auth, settings and navigation messages that rebuild the list or update fields. Selecting
 * a code goes through confirmation dialogs, saves the code with the auth service, marks it
 * selected and asks the shell to open the main page.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using static beltetro.ellaLin.Core.DialogLocator;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Dialogs;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.ViewModels
{
	public class SubscriptionViewModel : ObservableObject
	{
		private readonly IAuthService _authService = ServiceLocator.AuthService;
		private string _email = string.Empty;
		private string _code = string.Empty;
		private ActivationCode _selectedCode;
		/// <summary>
		/// Earliest time the next refresh in OnNavigated may run; starting at MinValue lets the
		/// first qualifying navigation refresh.
		/// </summary>
		private DateTimeOffset _lastUpdated = DateTimeOffset.MinValue;

		public ObservableCollection<ActivationCode> Codes { get; } = new ObservableCollection<ActivationCode>();

		public SubscriptionViewModel()
		{
			Email = SettingsProvider.Instance.GetSetting<string>("UserEmail");
			_authService.UpdateAvailableCodes(false);
			foreach (var activationCode in _authService.AvailableCodes)
			{
				Codes.Add(activationCode);
			}
			// Writes the field directly and bypasses the setter, so this initial match is not
			// flagged IsSelected and no SelectedCodeChangedMessage is sent; with no match it stays
			// null.
			_selectedCode = _authService.AvailableCodes.FirstOrDefault(c => c.Code == _authService.GetSelectedCode());

			SelectCodeCommand = new AsyncRelayCommand<ActivationCode>(SelectCodeExecuteAsync);
			CopyToClipboardCommand = new RelayCommand<string>(CopyToClipboardExecute);
			NavigateToSupportCommand = new RelayCommand(NavigateToSupportExecute);
			NavigateToRestoreCodeCommand = new RelayCommand(NavigateToRestoreCodeExecute);
		}
		public IRelayCommand SelectCodeCommand { get; }
		public IRelayCommand CopyToClipboardCommand { get; }
		public IRelayCommand NavigateToSupportCommand { get; }
		public IRelayCommand NavigateToRestoreCodeCommand { get; }

		public string Email
		{
			get => _email;
			set => SetProperty(ref _email, value);
		}
		public string Code
		{
			get => _code;
			set => SetProperty(ref _code, value);
		}
		public ActivationCode SelectedCode
		{
			get => _selectedCode;
			// Moves the IsSelected flag from the previous code to the new one. The change message
			// goes out only for a non-null code, while PropertyChanged is raised for null too.
			set
			{
				if (_selectedCode == value) return;
				if (_selectedCode != null) _selectedCode.IsSelected = false;
				_selectedCode = value;
				if (_selectedCode != null)
				{
					_selectedCode.IsSelected = true;
					WeakReferenceMessenger.Default.Send(new SelectedCodeChangedMessage(_selectedCode));
				}
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// The view model receives no auth, settings or navigation messages until this runs.
		/// </summary>
		public void Initialize()
		{
			WeakReferenceMessenger.Default.Register<AuthStateChangedMessage>(this, OnAuthStateChanged);
			WeakReferenceMessenger.Default.Register<SettingsChangedMessage>(this, OnSettingsChanged);
			WeakReferenceMessenger.Default.Register<NavigatedMessage>(this, OnNavigated);
		}
		/// <summary>
		/// Only Activated and Deactivated are handled; other states leave the list as it is. Both
		/// branches change the bound Codes collection through the synchronization context provider.
		/// </summary>
		private void OnAuthStateChanged(object recipient, AuthStateChangedMessage message)
		{
			switch (message.CurrentState)
			{
				case AuthState.Activated:
					ProviderLocator.SynchronizationContextProvider.Run(() =>
					{
						_authService.UpdateAvailableCodes(true);
						Codes.Clear();
						foreach (var code in _authService.AvailableCodes)
						{
							Codes.Add(code);
						}
						// The selection is restored from the SelectedCode setting through the
						// setter, so the match is flagged and announced; no match clears the
						// selection.
						var selectedCode = SettingsProvider.Instance.GetSetting<string>("SelectedCode");
						SelectedCode = _authService.AvailableCodes.FirstOrDefault(c => c.Code == selectedCode);
					});
					break;
				case AuthState.Deactivated:
					ProviderLocator.SynchronizationContextProvider.Run(() =>
					{
						Codes.Clear();
						SelectedCode = null;
					});
					break;
			}

		}
		/// <summary>
		/// A null code, or the code already selected, does nothing. With nothing selected, the code
		/// is saved and selected without a dialog, and the check below then returns. An unactivated
		/// code, while another activated code is unselected, needs confirmation, clears the saved
		/// code and opens the main page. Any other case asks one confirmation, then saves the code
		/// and opens the main page.
		/// </summary>
		private async Task SelectCodeExecuteAsync(ActivationCode code)
		{
			if (code == null || code == _selectedCode)
				return;
			if (_selectedCode == null)
			{
				// The lifetime is in seconds: 30 days remaining saves (30 + 1) × 86400 =
				// 2,678,400.
				_authService.SetSavedCode(code.Code, (code.DaysRemaining + 1) * 24 * 60 * 60); // +1 день, чтобы пользователю не сразу сообщалось, что осталось мало времени
				ServiceLocator.AuthService.SetState(AuthState.Activated);
				UpdateCodesUi(code);
			}
			if (code == _selectedCode) { return; }
			if (!code.IsActivated) //выбирается неактивный код - можно активировать
			{


				//если среди доступных кодов есть активный и не помеченный выбранным
				if (Codes.Any(c => c != null && c.IsActivated && !c.IsSelected))
				{
					var result = await AttentionDialog.ShowAsync(new CustomDialogParams
					{
						Title = Application.Current.TryFindResource("ActiveCodeChangeConfirmTitle")?.ToString() ?? "Are you sure you want to activate another code?",
						Description = Application.Current.TryFindResource("AlreadyActiveCodeMessage")?.ToString() ?? "Activating a new code does not deactivate the previous ones",
						PrimaryButtonText = Application.Current.TryFindResource("AuthorizeString") as string,
						SecondaryButtonText = Application.Current.TryFindResource("CancelString") as string
					});
					if (result.OperationResult != OperationResult.Yes)
						return;

					// This path clears the saved code instead of storing the new one.
					_authService.SetSavedCode("", null);
					ServiceLocator.AuthService.SetState(AuthState.Activated);
					UpdateCodesUi(code);
					WeakReferenceMessenger.Default.Send(new NavigateToMessage(PagesEnum.MainPage, NavigationKeys.SingleInstance, true)
					{
						Parameter = code,
						Width = 900,
						Height = 736
					});
					return;
				}
			}
			var confirmation = await AttentionDialog.ShowAsync(new CustomDialogParams
			{
				Title = Application.Current.TryFindResource("AttentionString")?.ToString() ?? "Attention",
				Description = Application.Current.TryFindResource("AwareToSignInWithAnotherCodeString")?.ToString() ?? "This code is already active. Do you want to select it?",
				PrimaryButtonText = Application.Current.TryFindResource("AuthorizeString") as string,
				SecondaryButtonText = Application.Current.TryFindResource("CancelString") as string
			});
			if (confirmation.OperationResult == OperationResult.Yes)
			{
				_authService.SetSavedCode(code.Code, (code.DaysRemaining + 1) * 24 * 60 * 60); // +1 день, чтобы пользователю не сразу сообщалось, что осталось мало времени
				ServiceLocator.AuthService.SetState(AuthState.Activated);
				OnPropertyChanged("IsActivated");
				UpdateCodesUi(code);
				WeakReferenceMessenger.Default.Send(new NavigateToMessage(PagesEnum.MainPage, NavigationKeys.SingleInstance, true)
				{
					Parameter = code,
					Width = 900,
					Height = 736
				});
			}
		}
		/// <summary>
		/// Goes through the SelectedCode setter, so the previous code is unflagged and the change
		/// message is sent.
		/// </summary>
		private void UpdateCodesUi(ActivationCode code)
		{
			SelectedCode = code;
			if (SelectedCode != null)
			{
				SelectedCode.IsSelected = true;
			}
		}
		/// <summary>
		/// Null or empty text is ignored; otherwise the text is put on the clipboard and a
		/// localized "copied" notification is broadcast.
		/// </summary>
		private void CopyToClipboardExecute(string code)
		{
			if (!string.IsNullOrEmpty(code))
			{
				Clipboard.SetText(code);
				string copiedResource = Application.Current.TryFindResource("CopiedString")?.ToString() ?? "Copied";
				WeakReferenceMessenger.Default.Send(new ShowNotificationMessage(copiedResource));
			}
		}
		/// <summary>
		/// Keys match regardless of case. Non-string values, null included, leave the properties
		/// unchanged. Code follows the SelectedCode setting on its own, apart from the SelectedCode
		/// property.
		/// </summary>
		private void OnSettingsChanged(object recipient, SettingsChangedMessage message)
		{
			var key = message.Key;
			if (key.Equals("UserEmail", StringComparison.OrdinalIgnoreCase))
			{
				var value = message.Value as string;
				if (value != null)
				{
					Email = value;
				}
			}
			if (key.Equals("SelectedCode", StringComparison.OrdinalIgnoreCase))
			{
				var value = message.Value as string;
				if (value != null)
				{
					Code = value;
				}
			}
		}
		private void NavigateToSupportExecute()
		{
			ProviderLocator.UrlProvider.NavigateTo("{0}/feedback/", true);
		}
		private void NavigateToRestoreCodeExecute()
		{
			WeakReferenceMessenger.Default.Send(new NavigateToMessage(PagesEnum.RestorePage, NavigationKeys.SingleInstance, true)
			{
				Width = 900,
				Height = 736
			});
		}
		/// <summary>
		/// Only the account and servers pages refresh, at most once a minute: _lastUpdated is
		/// pushed one minute ahead, and earlier navigations return. The list is rebuilt from the
		/// service's current codes without asking it to update. Codes whose ExpiresAt is MinValue
		/// are left out, and each shown code gets its remaining time recomputed from now.
		/// </summary>
		private void OnNavigated(object recipient, NavigatedMessage message)
		{
			if (message.Page == PagesEnum.AccountPage || message.Page == PagesEnum.ServersPage)
			{
				if (_lastUpdated > DateTimeOffset.Now)
					return;
				_lastUpdated = DateTimeOffset.Now.AddMinutes(1);

				Codes.Clear();
				foreach (var activationCode in _authService.AvailableCodes.Where(code => code.ExpiresAt > DateTimeOffset.MinValue))
				{
					activationCode.RemainingTimeSpan = activationCode.ExpiresAt - DateTimeOffset.Now;
					Codes.Add(activationCode);
				}
			}
		}
	}
}
