/*
 * Represents one activation code read from JSON and shown in a localized list. Deserialization
 * fills the raw fields. Activated accepts a number or a numeric string and derives IsActivated
 * from it, while the remaining time and expiry are assigned from outside. DaysRemainingString and
 * AccessibilityDescription are rebuilt on every read from the CurrentLanguage setting. A
 * language-change message, or a direct OnLanguageChanged call, raises change notifications so
 * bindings re-read them.
 */
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.Models;

public class ActivationCode : ObservableObject
{
   private bool _isSelected;
   private long _activated;

   public ActivationCode()
   {
      // The messenger keeps only a weak reference, so codes that are no longer referenced can be
      // collected without unregistering.
      WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, OnLanguageChanged);
   }

   [JsonPropertyName("code")] public string? Code { get; set; }
   [JsonPropertyName("days")] public int Days { get; set; }
   [JsonPropertyName("generated")] public long Generated { get; set; }

   [JsonConverter(typeof(FlexibleLongConverter))]
   [JsonPropertyName("activated")]
   public long Activated
   {
      get => _activated;
      set
      {
         // IsActivated is recomputed only on a real change. Because the field starts at 0,
         // assigning 0 leaves IsActivated as it was.
         if (_activated != value)
         {
            _activated = value;
            IsActivated = _activated > 0;
         }
      }
   }

   [JsonPropertyName("duration")] public long Duration { get; set; }

   [JsonPropertyName("subscr_id")]
   public string? SubscrId { get; set; }

   public bool IsActivated { get; set; }
   public int DaysRemaining { get; set; }
   /// <summary>
   /// DaysRemainingString reads this span, not DaysRemaining.
   /// </summary>
   public TimeSpan RemainingTimeSpan { get; set; }

   public string DaysRemainingString
   {
      get
      {
         string lang = SettingsProvider.Instance.GetSetting("CurrentLanguage", "en");
         // Any language other than "ru" gets the English text. For example, 2 days 5 hours in
         // English gives "Remaining 2 days".
         string format = lang == "ru" ? "Осталось {0}" : "Remaining {0}";
         return string.Format(format, GetTimeRemainingString(RemainingTimeSpan));
      }
   }

   public DateTimeOffset ExpiresAt { get; set; }

   [JsonIgnore]
   public bool IsSelected
   {
      get => _isSelected;
      set
      {
         if (_isSelected != value)
         {
            _isSelected = value;
            OnPropertyChanged();
            // The description includes the selected status, so it is re-announced as well.
            OnPropertyChanged(nameof(AccessibilityDescription));
         }
      }
   }

   public string AccessibilityDescription
   {
      get
      {
         bool isRu = SettingsProvider.Instance.GetSetting<string>("CurrentLanguage", "en") == "ru";
         string label = isRu ? "Код активации" : "Activation code";
         string activationStatus = IsActivated
            ? isRu ? "Активирован" : "Activated"
            : isRu
               ? "Не активирован"
               : "Not activated";
         string selectedStatus = IsSelected
            ? isRu
               ? ", Выбран"
               : ", Selected"
            : string.Empty;

         // Example in English for code ABC, activated and selected, with 3 days left: "Activation
         // code ABC, Activated, Selected, Remaining 3 days".
         return $"{label} {Code}, {activationStatus}{selectedStatus}, {DaysRemainingString}";
      }
   }

   /// <summary>
   /// Public counterpart of the message handler, for callers that refresh the texts directly.
   /// </summary>
   public void OnLanguageChanged()
   {
      OnPropertyChanged(nameof(DaysRemainingString));
      OnPropertyChanged(nameof(AccessibilityDescription));
   }

   public string GetTimeRemainingString(TimeSpan expires)
   {
      string timeString = string.Empty;
      // Uses the largest whole unit that is at least one. 1 day 23 hours gives "1 day", and 21.6
      // hours gives "21 hrs.". Spans under a minute, zero or negative yield an empty string.
      if (Math.Floor(expires.TotalDays) > 0)
      {
         var days = (int)Math.Floor(expires.TotalDays);
         string unitSymbol = GetTimeUnitSymbol("days", days);
         timeString = $"{days} {unitSymbol}";
      }
      else if (Math.Floor(expires.TotalHours) > 0)
      {
         var hours = (int)Math.Floor(expires.TotalHours);
         string unitSymbol = GetTimeUnitSymbol("hours", hours);
         timeString = $"{hours} {unitSymbol}";
      }
      else if (Math.Floor(expires.TotalMinutes) > 0)
      {
         var minutes = (int)Math.Floor(expires.TotalMinutes);
         string unitSymbol = GetTimeUnitSymbol("minutes", minutes);
         timeString = $"{minutes} {unitSymbol}";
      }

      return timeString;
   }

   private string GetTimeUnitSymbol(string unit, int value = 0)
   {
      string lang = SettingsProvider.Instance.GetSetting<string>("CurrentLanguage", "en");

      // The unit is matched case-insensitively, and an unrecognized unit is returned unchanged as
      // its own label. Russian days with value 0 use the plural form.
      return unit.ToLower() switch
      {
         "days" when lang == "ru" => value > 0 ? GetRussianDaySuffix(value) : "дней",
         "days" => value == 1 ? "day" : "days",
         "hours" when lang == "ru" => "ч.",
         "hours" => "hrs.",
         "minutes" when lang == "ru" => "мин.",
         "minutes" => "min.",
         _ => unit
      };
   }

   private string GetRussianDaySuffix(int days)
   {
      // Russian agreement rule: 11–14 take the plural form whatever the last digit. Otherwise a
      // last digit of 1 takes the singular, and 2–4 take the middle form. So 21 gives день, 23
      // gives дня, and 12 and 25 give дней.
      int lastTwoDigits = days % 100;
      if (lastTwoDigits is >= 11 and <= 14)
         return "дней";

      int lastDigit = days % 10;
      return lastDigit switch
      {
         1 => "день",
         2 or 3 or 4 => "дня",
         _ => "дней"
      };
   }

   private void OnLanguageChanged(object recipient, LanguageChangedMessage message)
   {
      OnPropertyChanged(nameof(DaysRemainingString));
      OnPropertyChanged(nameof(AccessibilityDescription));
   }

   public override string ToString()
   {
      // A null Code renders as an empty string.
      return Code ?? string.Empty;
   }
}
