/*
 * A purchasable plan whose display strings are derived from raw fields. The title and savings text
 * follow the language code. The price texts follow the Region setting, in rubles for "ru" and in
 * dollars otherwise. UpdateDisplayTexts performs the derivation and also runs on every
 * language-change message, so Days, Rub, Usd and the localized texts must be set before the first
 * call.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;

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

   public override string ToString()
   {
      return Title;
   }

   public void UpdateDisplayTexts(string languageCode = "")
   {
      if (string.IsNullOrEmpty(languageCode))
         languageCode = SettingsProvider.Instance.GetSetting<string>("CurrentLanguage")!;

      int months = CalculateMonthsFromDays(Days);

      Title = languageCode == "ru" ? TitleRu : TitleEn;
      string? region = SettingsProvider.Instance.GetSetting<string>("Region");
      // Prices are rebuilt only when the Region setting differs from the one last used. Because
      // _region starts empty, the first call with a region set computes them. Later changes to
      // Days, Rub or Usd alone are not picked up.
      if (!string.Equals(_region, region))
      {
         _region = region!;
         if (region == "ru")
         {
            int mothlyPrice = CalculateMonthlyPrice(Rub, months);
            // Plans of one month or less show no per-month price. For example, Rub 1200 over 365
            // days gives 12 months, "100 ₽ / мес" and "1200 ₽".
            Price = months > 1 ? $"{mothlyPrice} ₽ / мес" : string.Empty;
            TotalPrice = $"{Rub} ₽";
         }
         else
         {
            int mothlyPrice = CalculateMonthlyPrice(Usd, months);
            Price = months > 1 ? $"{mothlyPrice} $ / mon" : string.Empty;
            TotalPrice = $"{Usd} $";
         }
      }
      
      Save = languageCode == "ru" ? SaveRu : SaveEn;
   }

   private static int CalculateMonthsFromDays(int days)
   {
      if (days <= 0)
         return 0;

      // Converts days to whole months, rounding halves up and never going below one. 30 days gives
      // 1 and 180 gives 6, while 7 rounds to 0 and is raised to 1. Zero or negative days give 0.
      return Math.Max((int)Math.Round(days / (double)DaysInYear * MonthsInYear, MidpointRounding.AwayFromZero), 1);
   }

   private static int CalculateMonthlyPrice(int totalPrice, int months)
   {
      if (months <= 0)
         return totalPrice;

      // For example, 1000 over 6 months is 166.67, which rounds to 167.
      return (int)Math.Round((double)totalPrice / months, MidpointRounding.AwayFromZero);
   }

   private void OnLanguageChanged(object recipient, LanguageChangedMessage message)
   {
      UpdateDisplayTexts(message.LanguageCode);
   }
}
