/*
 * Presents three subscription tariffs to a new user and turns the chosen one into a visit to the
 * payment page. Tariffs are read from the tariff service each time a NavigatedMessage arrives,
 * which needs Initialize to have registered the handlers first, and each tariff is placed in a
 * slot by its exact day count. The selected tariff type decides which accessible name carries the
 * selected-state suffix, so a change to the selection, a tariff or the language re-raises those
 * names. PayExecute maps the selection to a query value and, when the URL provider reports
 * success, sends the app to the payment page.
 */
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.ViewModels;

public class NewUserViewModel : ObservableObject
{
    #region Constants

    /// <summary>
    /// Tariffs are matched on these exact Days values in OnNavigated, so a tariff with any other
    /// day count fills no slot.
    /// </summary>
    private const int DaysInOneMonth = 31;
    private const int DaysInSixMonths = 183;
    private const int DaysInTwelveMonths = 366;

    /// <summary>
    /// PayExecute sends one of these as the choose query value, one per tariff type.
    /// </summary>
    private const int OneMonthUrlParameter = 2;
    private const int SixMonthsUrlParameter = 4;
    private const int TwelveMonthsUrlParameter = 5;

    #endregion

    #region Constructor

    public NewUserViewModel()
    {
        SelectTariffCommand = new RelayCommand<TariffType>(SelectTariffExecute);
        PayCommand = new RelayCommand(PayExecute);
        CloseCommand = new RelayCommand(CloseExecute);
        GoBackCommand = new RelayCommand(GoBackExecute);
        NavigateToCommand = new RelayCommand<WebsiteUrlType>(NavigateToExecute);
    }

    #endregion

    #region Fields

    private TariffModel? _oneMonthTariff;
    private TariffModel? _sixMonthsTariff;
    private TariffModel? _twelveMonthsTariff;

    /// <summary>
    /// Twelve months is preselected, so its accessible name carries the selected-state suffix
    /// before the user picks anything.
    /// </summary>
    private TariffType _selectedTariffType = TariffType.TwelveMonths;

    /// <summary>
    /// True once at least one of the three slots holds a tariff.
    /// </summary>
    private bool _isAvailable;

    #endregion

    #region Commands

    public IRelayCommand<TariffType> SelectTariffCommand { get; }

    public IRelayCommand PayCommand { get; }

    public IRelayCommand CloseCommand { get; }

    public IRelayCommand GoBackCommand { get; }

    public IRelayCommand NavigateToCommand { get; }

    #endregion

    #region Properties

    public bool IsAvailable
    {
        get => _isAvailable;
        set => SetProperty(ref _isAvailable, value);
    }

    public TariffModel? OneMonthTariff
    {
        get => _oneMonthTariff;
        private set
        {
            // Only this slot's name depends on this tariff, so only that name is re-raised, and
            // only when the reference actually changes.
            if (SetProperty(ref _oneMonthTariff, value))
            {
                OnPropertyChanged(nameof(OneMonthAccessibleName));
            }
        }
    }

    public TariffModel? SixMonthsTariff
    {
        get => _sixMonthsTariff;
        private set
        {
            if (SetProperty(ref _sixMonthsTariff, value))
            {
                OnPropertyChanged(nameof(SixMonthsAccessibleName));
            }
        }
    }

    public TariffModel? TwelveMonthsTariff
    {
        get => _twelveMonthsTariff;
        private set
        {
            if (SetProperty(ref _twelveMonthsTariff, value))
            {
                OnPropertyChanged(nameof(TwelveMonthsAccessibleName));
            }
        }
    }

    public TariffType SelectedTariffType
    {
        get => _selectedTariffType;
        set
        {
            // The selected-state suffix can move between any two slots, so all three names are
            // re-raised.
            if (SetProperty(ref _selectedTariffType, value))
            {
                OnPropertyChanged(nameof(OneMonthAccessibleName));
                OnPropertyChanged(nameof(SixMonthsAccessibleName));
                OnPropertyChanged(nameof(TwelveMonthsAccessibleName));
            }
        }
    }

    public string OneMonthAccessibleName => BuildTariffName("SelectTariff1MonthString", OneMonthTariff, TariffType.OneMonth);

    public string SixMonthsAccessibleName => BuildTariffName("SelectTariff6MonthsString", SixMonthsTariff, TariffType.SixMonths);

    public string TwelveMonthsAccessibleName => BuildTariffName("SelectTariff12MonthsString", TwelveMonthsTariff, TariffType.TwelveMonths);

    /// <summary>
    /// Joins label, price and selected state with commas and leaves out an empty price or state.
    /// For example, label L, TotalPrice 5 and this type selected with state text S gives "L, 5, S",
    /// and a null tariff gives "L, S".
    /// </summary>
    private string BuildTariffName(string labelKey, TariffModel? tariff, TariffType type)
    {
        var baseName = Res(labelKey);
        var price = tariff?.TotalPrice?.ToString() ?? string.Empty;
        var name = string.IsNullOrEmpty(price) ? baseName : baseName + ", " + price;
        if (SelectedTariffType == type)
        {
            var state = Res("SelectedStateString");
            if (!string.IsNullOrEmpty(state))
            {
                name = name + ", " + state;
            }
        }

        return name;
    }

    private static string Res(string key)
    {
        // A missing resource yields an empty string rather than null, and the empty checks in
        // BuildTariffName rely on that.
        return Application.Current.TryFindResource(key)?.ToString() ?? string.Empty;
    }

    #endregion

    #region Private methods

    private void SelectTariffExecute(TariffType tariffType)
    {
        SelectedTariffType = tariffType;
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Handlers run only after this call. The constructor registers nothing, so the slots stay
    /// unset until Initialize has run and a navigation follows.
    /// </summary>
    public void Initialize()
    {
        WeakReferenceMessenger.Default.Register<NavigatedMessage>(this, OnNavigated);
        WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, OnLanguageChanged);
    }

    /// <summary>
    /// Labels come from application resources, so a language switch re-raises all three names to
    /// make the bindings read them again.
    /// </summary>
    private void OnLanguageChanged(object recipient, LanguageChangedMessage message)
    {
        OnPropertyChanged(nameof(OneMonthAccessibleName));
        OnPropertyChanged(nameof(SixMonthsAccessibleName));
        OnPropertyChanged(nameof(TwelveMonthsAccessibleName));
    }

    private void PayExecute()
    {
        // Any type other than one month or six months uses the twelve-month value.
        var tariffCode = SelectedTariffType switch
        {
            TariffType.OneMonth => OneMonthUrlParameter,
            TariffType.SixMonths => SixMonthsUrlParameter,
            _ => TwelveMonthsUrlParameter
        };

        // The stored language becomes the first path segment. For example, language xx with twelve
        // months selected gives "xx/order/vpn/?choose=5".
        var language = SettingsProvider.Instance.GetSetting<string>("CurrentLanguage");
        var url = string.Format("{0}/order/vpn/", language);
        // The payment page is shown only when the provider reports that the navigation succeeded.
        if (ProviderLocator.UrlProvider.NavigateTo($"{url}?choose={tariffCode}"))
        {
            WeakReferenceMessenger.Default.Send(new NavigateToMessage(PagesEnum.NewUserPaymentPage));
        }
    }

    private void CloseExecute()
    {
        ServiceLocator.AuthService.SkipAuth();
    }

    private void GoBackExecute()
    {
        WeakReferenceMessenger.Default.Send(new NavigateToMessage(PagesEnum.RegisterBackPage));
    }

    private void NavigateToExecute(WebsiteUrlType urlType)
    {
        var url = urlType switch
        {
            WebsiteUrlType.Agreement => "{0}/docs/agreement/",
            WebsiteUrlType.PrivacyPolicy => "{0}/docs/privacy/",
            WebsiteUrlType.Faq => "{0}/faq/",
            _ => string.Empty
        };

        ProviderLocator.UrlProvider.NavigateTo(url, true);
    }

    private void OnNavigated(object recipient, NavigatedMessage message)
    {
        var tariffs = ServiceLocator.TariffService.TariffsSource;

        // ??= keeps a tariff once it is found, so later navigations only fill slots that are still
        // null. When several tariffs share a day count, FirstOrDefault takes the first.
        OneMonthTariff ??= tariffs.FirstOrDefault(t => t.Days == DaysInOneMonth);
        SixMonthsTariff ??= tariffs.FirstOrDefault(t => t.Days == DaysInSixMonths);
        TwelveMonthsTariff ??= tariffs.FirstOrDefault(t => t.Days == DaysInTwelveMonths);

        IsAvailable = OneMonthTariff != null || SixMonthsTariff != null || TwelveMonthsTariff != null;
    }

    #endregion
}
