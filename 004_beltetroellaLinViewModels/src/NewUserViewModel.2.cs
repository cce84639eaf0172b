/*
 * Shows up to three subscription tariffs to a new user, tracks which one is selected (twelve
 * months by default), and opens payment or information pages through the URL provider. Initialize
 * subscribes to navigation messages. On each navigation, any still-empty tariff slot is filled
 * from the tariff service by day count, and IsAvailable reports whether any tariff was found.
 * Paying opens an order URL with a numeric choice parameter and, if that succeeds, asks for the
 * account page. Close skips authorization and GoBack asks for the login page.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.ViewModels;

public class NewUserViewModel : ObservableObject
{
    private TariffModel? _oneMonthTariff;
    private TariffModel? _sixMonthsTariff;
    private TariffModel? _twelveMonthsTariff;

    private bool _isAvailable;

    /// <summary>
    /// Twelve months is preselected, and it is also the fallback in PayExecute for any other value.
    /// </summary>
    private TariffType _selectedTariffType = TariffType.TwelveMonths;

    public NewUserViewModel()
    {
        // The commands exist from construction, but tariffs load only after Initialize has
        // subscribed to navigation.
        SelectTariffCommand = new RelayCommand<TariffType>(SelectTariffExecute);
        PayCommand = new RelayCommand(PayExecute);
        CloseCommand = new RelayCommand(CloseExecute);
        GoBackCommand = new RelayCommand(GoBackExecute);
        NavigateToCommand = new RelayCommand<WebsiteUrlType>(NavigateToExecute);
    }

    public IRelayCommand<TariffType> SelectTariffCommand { get; }
    public IRelayCommand PayCommand { get; }
    public IRelayCommand CloseCommand { get; }
    public IRelayCommand GoBackCommand { get; }
    public IRelayCommand NavigateToCommand { get; }

    /// <summary>
    /// Set by OnNavigated and true when at least one tariff was found.
    /// </summary>
    public bool IsAvailable
    {
        get => _isAvailable;
        set => SetProperty(ref _isAvailable, value);
    }

    public TariffModel? OneMonthTariff
    {
        get => _oneMonthTariff;
        private set => SetProperty(ref _oneMonthTariff, value);
    }

    public TariffModel? SixMonthsTariff
    {
        get => _sixMonthsTariff;
        private set => SetProperty(ref _sixMonthsTariff, value);
    }

    public TariffModel? TwelveMonthsTariff
    {
        get => _twelveMonthsTariff;
        private set => SetProperty(ref _twelveMonthsTariff, value);
    }

    public TariffType SelectedTariffType
    {
        get => _selectedTariffType;
        set => SetProperty(ref _selectedTariffType, value);
    }


    private void SelectTariffExecute(TariffType tariffType)
    {
        SelectedTariffType = tariffType;
    }

    /// <summary>
    /// Must be called for the tariff properties to ever be populated.
    /// </summary>
    public void Initialize()
    {
        WeakReferenceMessenger.Default.Register<NavigatedMessage>(this, OnNavigated);
    }

    private void PayExecute()
    {
        const string orderParameterName = "choose";

        const int oneMonthUrlParameter = 2;
        const int sixMonthsUrlParameter = 4;
        const int twelveMonthsUrlParameter = 5;

        // Maps the selection to the "choose" parameter: one month is 2, six months is 4, and
        // anything else is 5.
        var choose = SelectedTariffType switch
        {
            TariffType.OneMonth => oneMonthUrlParameter,
            TariffType.SixMonths => sixMonthsUrlParameter,
            _ => twelveMonthsUrlParameter
        };

        var currentLanguage = SettingsProvider.Instance.GetSetting<string>(Keys.CurrentLanguage);
        // The URL is relative and prefixed with the language, so "en" with twelve months gives
        // "en/order/vpn/?choose=5".
        var basePaymentUrl = $"{currentLanguage}/order/vpn/";

        var navigated = ProviderLocator.UrlProvider.NavigateTo(
            $"{basePaymentUrl}?{orderParameterName}={choose}", showAttentionMessage: false);
        // The account page is requested only when the URL provider reports that navigation
        // succeeded.
        if (navigated)
        {
            WeakReferenceMessenger.Default.Send(
                new NavigateToMessage(PagesEnum.MyAccount, NavigationKeys.None, false));
        }
    }

    private void CloseExecute()
    {
        ServiceLocator.AuthService.SkipAuth();
    }

    private void GoBackExecute()
    {
        WeakReferenceMessenger.Default.Send(
            new NavigateToMessage(PagesEnum.Login, NavigationKeys.None, false));
    }

    private void NavigateToExecute(WebsiteUrlType urlType)
    {
        // Each URL starts with the literal "{0}" and is passed to NavigateTo unformatted. An
        // unknown type passes an empty string.
        const string websiteBaseUrl = "{0}";
        const string agreementUrl = $"{websiteBaseUrl}/docs/agreement/";
        const string privacyUrl = $"{websiteBaseUrl}/docs/privacy/";
        const string faqUrl = $"{websiteBaseUrl}/faq/";

        var url = urlType switch
        {
            WebsiteUrlType.Agreement => agreementUrl,
            WebsiteUrlType.Privacy => privacyUrl,
            WebsiteUrlType.Faq => faqUrl,
            _ => string.Empty
        };

        ProviderLocator
            .UrlProvider.NavigateTo(url);
    }

    /// <summary>
    /// Runs on every navigation, whatever the page. The ??= keeps the first tariff found, so later
    /// calls only fill slots that are still empty. Tariffs are matched by exact day count: 31, 183
    /// and 366.
    /// </summary>
    private void OnNavigated(object recipient, NavigatedMessage message)
    {
        const int DaysInOneMonth = 31;
        const int DaysInSixMonths = 183;
        const int DaysInTwelveMonths = 366;

        var tariffsSource = ServiceLocator.TariffService.TariffsSource;
        OneMonthTariff ??= tariffsSource.FirstOrDefault(t => t.Days == DaysInOneMonth);
        SixMonthsTariff ??= tariffsSource.FirstOrDefault(t => t.Days == DaysInSixMonths);
        TwelveMonthsTariff ??= tariffsSource.FirstOrDefault(t => t.Days == DaysInTwelveMonths);

        IsAvailable = OneMonthTariff != null || SixMonthsTariff != null || TwelveMonthsTariff != null;
    }
}
