/*
 * Display model for one subscription plan. UpdateDisplayTexts fills Title and Save from the
 * language and fills Price and TotalPrice from the region setting. It runs again on each
 * LanguageChangedMessage through the registration made in the constructor. The constructor does
 * not call it, so the display texts stay empty until its first run.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;
using System;

namespace beltetro.ellaLin.Models;

public class TariffModel : ObservableObject
{
    private const int DaysInYear = 365;
    private const int MonthsInYear = 12;

    private string _title = string.Empty;
    private string _save = string.Empty;
    private string _price = string.Empty;
    private string _totalPrice = string.Empty;
    private string _region = string.Empty;

    public string TitleRu { get; set; } = string.Empty;
    public string TitleEn { get; set; } = string.Empty;
    public string SaveRu { get; set; } = string.Empty;
    public string SaveEn { get; set; } = string.Empty;

    public TariffModel()
    {
        WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, OnLanguageChanged);
    }

    public int Days { get; set; }

    public string Price
    {
        get => _price;
        private set => SetProperty(ref _price, value);
    }

    public int Usd { get; set; }
    public int Eur { get; set; }
    public int Rub { get; set; }

    public string Title
    {
        get => _title;
        private set => SetProperty(ref _title, value);
    }

    public string TotalPrice
    {
        get => _totalPrice;
        private set => SetProperty(ref _totalPrice, value);
    }

    public string Save
    {
        get => _save;
        private set => SetProperty(ref _save, value);
    }

    public bool IsPopular { get; set; }

    public void UpdateDisplayTexts(string languageCode = "")
    {
        if (string.IsNullOrEmpty(languageCode))
        {
            languageCode = SettingsProvider.Instance.GetSetting<string>("CurrentLanguage", null);
        }

        var months = CalculateMonthsFromDays(Days);
        Title = languageCode == "ru" ? TitleRu : TitleEn;

        var region = SettingsProvider.Instance.GetSetting<string>("Region", null);

        // Price texts are rebuilt only when the region differs from the one cached in _region, so
        // a language change alone keeps them as they are.
        if (!string.Equals(_region, region, StringComparison.Ordinal))
        {
            this._region = region;

            // Only "ru" uses rubles; any other region, including none, shows dollars. The
            // per-month text appears only for plans longer than one month.
            if (region == "ru")
            {
                var monthlyPrice = CalculateMonthlyPrice(Rub, months);
                Price = months > 1 ? $"{monthlyPrice} ₽ / мес" : string.Empty;
                TotalPrice = $"{Rub} ₽";
            }
            else
            {
                var monthlyPrice = CalculateMonthlyPrice(Usd, months);
                Price = months > 1 ? $"{monthlyPrice} $ / mon" : string.Empty;
                TotalPrice = $"{Usd} $";
            }
        }

        Save = languageCode == "ru" ? SaveRu : SaveEn;
    }

    /// <summary>
    /// Divides by 365/12 ≈ 30.42 days per month and rounds half away from zero, never going below
    /// one month. For example, 90 days gives 2.96 → 3, and 7 days gives 0.23 → 0, raised to 1.
    /// </summary>
    private static int CalculateMonthsFromDays(int days)
    {
        if (days <= 0)
        {
            return 0;
        }

        const double averageDaysInMonth = (double)DaysInYear / MonthsInYear;
        const int minimumMonths = 1;

        int roundedMonthsFromDays = (int)Math.Round(days / averageDaysInMonth, MidpointRounding.AwayFromZero);

        return Math.Max(roundedMonthsFromDays, minimumMonths);
    }

    /// <summary>
    /// Rounds half away from zero: 1000 over 3 months gives 333, and 5 over 2 gives 3. Zero or
    /// negative months return the total unchanged.
    /// </summary>
    private static int CalculateMonthlyPrice(int totalPrice, int months)
    {
        if (months <= 0)
        {
            return totalPrice;
        }

        return (int)Math.Round(totalPrice / (double)months, MidpointRounding.AwayFromZero);
    }

    private void OnLanguageChanged(object recipient, LanguageChangedMessage message)
    {
        UpdateDisplayTexts(message.LanguageCode);
    }
}
