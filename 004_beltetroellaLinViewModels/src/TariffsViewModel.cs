/*
 * Supplies the tariff list for the subscription and devices pages and turns a tariff's day count
 * into an order link. The list is filled from the tariff service on navigation to those pages and
 * when the network returns, and it is cleared when the network is lost. Initialize must be called
 * for those subscriptions. Language changes fetch missing English or Russian titles, or set a flag
 * so the fetch runs when the list is next filled.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.ViewModels
{
	public class TariffsViewModel : ObservableObject
	{
		/// <summary>
		/// Makes OnNetworkAvailabilityChanged drop new messages while an earlier fill or clear is
		/// still pending.
		/// </summary>
		private bool _isUpdating = false;
		private readonly ITariffService _tariffService = ServiceLocator.TariffService;
		private bool _needToUpdateTariffsLanguage;
		private readonly int[] _tariffsDays = { 31, 183, 366, 732, 1098, 1830 };
		private bool _isTariffsVisible;

		public ObservableCollection<TariffModel> Tariffs { get; } = new ObservableCollection<TariffModel>();
		public TariffsViewModel()
		{
			// Подписываемся на смену языка
			WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, LanguageChanged);
			RedirectCommand = new RelayCommand<int>(RedirectExecute);
			ReadMoreCommand = new RelayCommand(ReadMoreExecute); ;
		}

		public ICommand RedirectCommand { get; set; }
		public IRelayCommand ReadMoreCommand { get; }

		public bool IsTariffsVisible
		{
			get => _isTariffsVisible;
			set => SetProperty(ref _isTariffsVisible, value);
		}
		
		public void Initialize()
		{
			WeakReferenceMessenger.Default.Register<NavigatedMessage>(this, OnNavigated);
			WeakReferenceMessenger.Default.Register<NetworkAvailabilityChangedMessage>(this, OnNetworkAvailabilityChanged);
		}
		
		/// <summary>
		/// A one-day tariff opens the demo link. Other lengths map by their position in
		/// _tariffsDays: 31 (index 0) gives choose=2, 183 (index 1) gives 1 + 3 = 4, and 1830 gives
		/// 8. A length not in the table has index -1, which also yields 2.
		/// </summary>
		private void RedirectExecute(int days)
		{
			string relativeUrl = "{0}/order/vpn/";
			if (days == 1)
				relativeUrl = "demo";
			else
			{
				int index = Array.IndexOf(_tariffsDays, days);
				int choosen = index == 0 ? 2 : index + 3;
				relativeUrl = $"{relativeUrl}?choose={choosen}";
			}
			ProviderLocator.UrlProvider.NavigateTo(relativeUrl, true);
		}
		private void ReadMoreExecute()
		{
			ProviderLocator.UrlProvider.NavigateTo("{0}/docs/moneyback/", true);
		}
		private async void LanguageChanged(object recipient, LanguageChangedMessage message)
		{
			if (!Tariffs.Any())
			{
				// если Tariffs пуст - убеждаемся, что при следующей навигации OnNavigated будет обновлять локализацию тарифов
				_needToUpdateTariffsLanguage = true;
				return;
			}
			await UpdateTariffsLanguage(message.LanguageCode);
		}
		/// <summary>
		/// Only "en" and "ru" can trigger work. Localization is fetched only when some tariff lacks
		/// its title in that language; after that, every tariff refreshes its display texts.
		/// </summary>
		private async Task UpdateTariffsLanguage(string languageCode)
		{
			var isEnglish = languageCode.Equals("en", StringComparison.OrdinalIgnoreCase);
			var isRussian = languageCode.Equals("ru", StringComparison.OrdinalIgnoreCase);

			bool needEnUpdate = isEnglish && Tariffs.Any(t => string.IsNullOrWhiteSpace(t.TitleEn));
			bool needRuUpdate = isRussian && Tariffs.Any(t => string.IsNullOrWhiteSpace(t.TitleRu));
			if (needEnUpdate || needRuUpdate)
			{
				await _tariffService.UpdateTariffsLocalizationAsync(Tariffs);
				foreach (var tariff in Tariffs)
				{
					tariff.UpdateDisplayTexts("");
				}
			}
		}

		/// <summary>
		/// The service refreshes only when both the local list and its source are empty. Otherwise
		/// the list is just rebuilt from the source, and visibility follows whether anything
		/// arrived. A deferred language update then runs with the CurrentLanguage setting.
		/// </summary>
		private async void OnNavigated(object recipient, NavigatedMessage message)
		{
			if (message.Page == PagesEnum.SubscriptionPage || message.Page == PagesEnum.DevicesPage)
			{
				if (!Tariffs.Any() && !_tariffService.TariffsSource.Any())
				{
					await _tariffService.RefreshTariffsAsync();
				}

				Tariffs.Clear();
				foreach (var tariff in _tariffService.TariffsSource)
				{
					Tariffs.Add(tariff);
				}
				IsTariffsVisible = Tariffs.Any();

				if (_needToUpdateTariffsLanguage)
				{
					_needToUpdateTariffsLanguage = false;
					var currentCulture = SettingsProvider.Instance.GetSetting<string>("CurrentLanguage");
					await UpdateTariffsLanguage(currentCulture);
				}
			}
		}
		
		private async void OnNetworkAvailabilityChanged(object recipient, NetworkAvailabilityChangedMessage message)
		{
			if (_isUpdating)
				return;
			_isUpdating = true;
			if (message.NetworkStatus == NetworkStatus.Available)
			{
				// Fills only an empty list. The flag is cleared inside the queued work after the
				// tariffs are added, so messages that arrive meanwhile are dropped.
				if (!Tariffs.Any())
				{
					ProviderLocator.SynchronizationContextProvider.Run(async () =>
					{
						if (!_tariffService.TariffsSource.Any())
						{
							await _tariffService.RefreshTariffsAsync();
						}
						foreach (var tariff in _tariffService.TariffsSource)
						{
							Tariffs.Add(tariff);
						}
						IsTariffsVisible = true;
						_isUpdating = false;
						if (_needToUpdateTariffsLanguage)
						{
							_needToUpdateTariffsLanguage = false;
							var currentCulture = SettingsProvider.Instance.GetSetting<string>("CurrentLanguage");
							await UpdateTariffsLanguage(currentCulture);
						}
					});
				}
				else
				{
					_isUpdating = false;
				}
			}
			else
			{
				ProviderLocator.SynchronizationContextProvider.Run(() =>
				{
					Tariffs.Clear();
					IsTariffsVisible = false;
					_isUpdating = false;
				});
			}
		}
	}
}
