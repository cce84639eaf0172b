/*
 * Server-list item for a country, with English and Russian names chosen by the language setting
 * and an icon drawing.
 */
using beltetro.ellaLin.Settings;
using System.Windows;
using System.Windows.Media;

namespace beltetro.ellaLin.Models.Server;

public class ServerByRequest : BaseServer
{
    public string CountryCode { get; set; }

    /// <summary>
    /// Quotes are trimmed from the setting, and only "en" in any letter case picks the English
    /// name; every other value picks the Russian one.
    /// </summary>
    public string CountryName => SettingsProvider.Instance.GetSetting<string>("CurrentLanguage").Trim('"')
        .Equals("en", StringComparison.OrdinalIgnoreCase)
        ? CountryNameEn
        : CountryNameRu;

    public string CountryNameRu { get; set; }

    public string CountryNameEn { get; set; }

    public DrawingImage IconPath { get; set; }

    /// <summary>
    /// Текст для screen reader: «Страна, Запрос сервера».
    /// </summary>
    public override string AccessibleName => $"{CountryName}, {Application.Current.TryFindResource("ServerRequest")}";

    /// <summary>
    /// AccessibleName is raised too because it embeds CountryName.
    /// </summary>
    public void OnLanguageChanged()
    {
        OnPropertyChanged(nameof(CountryName));
        OnPropertyChanged(nameof(AccessibleName));
    }
}
