/*
 * Holds one activation code as read from JSON and builds a localized "time remaining" text for
 * display. The Activated setter keeps IsActivated in step with the timestamp, so any positive
 * value marks the code as activated. DaysRemainingString reads the language setting on each get
 * and passes RemainingTimeSpan to GetTimeRemainingString, which picks the largest whole unit and
 * gets its label from GetTimeUnitSymbol. The constructor registers with the weak messenger, so a
 * LanguageChangedMessage raises a change notification for DaysRemainingString and bindings read it
 * again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;
using System;
using System.Text.Json.Serialization;

namespace beltetro.ellaLin.Models;

public class ActivationCode : ObservableObject
{
    private bool _isSelected;
    private long _activated;

    public ActivationCode()
    {
        WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, OnLanguageChanged);
    }

    [JsonPropertyName("code")]
    public string Code { get; set; }

    [JsonPropertyName("days")]
    public int Days { get; set; }

    [JsonPropertyName("generated")]
    public long Generated { get; set; }

    /// <summary>
    /// FlexibleLongConverter accepts the value either as a JSON number or as a numeric string.
    /// </summary>
    [JsonConverter(typeof(FlexibleLongConverter))]
    [JsonPropertyName("activated")]
    public long Activated
    {
        get => _activated;
        set
        {
            // Assigning the same value again skips the recompute; zero or any negative value
            // leaves IsActivated false.
            if (_activated != value)
            {
                _activated = value;
                IsActivated = _activated > 0;
            }
        }
    }

    [JsonPropertyName("duration")]
    public long Duration { get; set; }

    [JsonPropertyName("subscr_id")]
    public string SubscrId { get; set; }

    public bool IsActivated { get; set; }
    /// <summary>
    /// Only "ru" selects the Russian prefix; any other language value, including the "en" default,
    /// gives the English one.
    /// </summary>
    public string DaysRemainingString => SettingsProvider.Instance.GetSetting<string>("CurrentLanguage", "en") == "ru"
        ? $"Осталось {GetTimeRemainingString(RemainingTimeSpan)}"
        : $"Remaining {GetTimeRemainingString(RemainingTimeSpan)}";
    public int DaysRemaining { get; set; }
    public TimeSpan RemainingTimeSpan { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }

    /// <summary>
    /// Kept out of JSON as view selection state; unlike the serialized properties, it raises its
    /// own change notification.
    /// </summary>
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
            }
        }
    }

    public void OnLanguageChanged()
        => OnPropertyChanged(nameof(DaysRemainingString));

    /// <summary>
    /// Cascades from days to hours to minutes and floors the total, so only the largest non-zero
    /// unit is shown. For example, 2 days 5 hours gives "2" with the day label, and 90 minutes
    /// gives "1 hrs." in English. Less than one minute, or a negative span, leaves the result
    /// empty.
    /// </summary>
    public string GetTimeRemainingString(TimeSpan expires)
    {
        string result = string.Empty;

        if ((int)expires.TotalDays > 0)
        {
            int days = (int)Math.Floor(expires.TotalDays);
            string unit = GetTimeUnitSymbol("days", days);
            result = $"{days} {unit}";
        }
        else if ((int)expires.TotalHours > 0)
        {
            int hours = (int)Math.Floor(expires.TotalHours);
            string unit = GetTimeUnitSymbol("hours", hours);
            result = $"{hours} {unit}";
        }
        else if ((int)expires.TotalMinutes > 0)
        {
            int minutes = (int)Math.Floor(expires.TotalMinutes);
            string unit = GetTimeUnitSymbol("minutes", minutes);
            result = $"{minutes} {unit}";
        }

        return result;
    }

    private string GetTimeUnitSymbol(string unit, int value = 0)
    {
        string langCode = SettingsProvider.Instance.GetSetting<string>("CurrentLanguage", "en");

        // The unit name is matched without regard to case, and an unknown unit is returned
        // unchanged as its own label.
        return unit.ToLower() switch
        {
            "days" when langCode == "ru" => value <= 0 ? "дней" : GetRussianDaySuffix(value),
            "days" => value == 1 ? "day" : "days",
            "hours" when langCode == "ru" => "ч.",
            "hours" => "hrs.",
            "minutes" when langCode == "ru" => "мин.",
            "minutes" => "min.",
            _ => unit,
        };
    }

    /// <summary>
    /// Chooses the Russian plural form. Values ending in 11 to 14 (mod 100) take "дней"; otherwise
    /// the last digit decides. For example, 21 gives "день", 22 gives "дня", 112 gives "дней" and
    /// 25 gives "дней".
    /// </summary>
    private string GetRussianDaySuffix(int days)
    {
        int mod100 = days % 100;
        if (mod100 >= 11 && mod100 <= 14)
            return "дней";

        int mod10 = days % 10;
        return mod10 switch
        {
            1 => "день",
            2 or 3 or 4 => "дня",
            _ => "дней"
        };
    }

    /// <summary>
    /// Messenger callback with the same effect as the public parameterless overload.
    /// </summary>
    private void OnLanguageChanged(object recipient, LanguageChangedMessage message)
        => OnPropertyChanged(nameof(DaysRemainingString));
}
