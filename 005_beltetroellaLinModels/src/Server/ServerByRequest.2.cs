/*
 * Describes a server entry with bilingual country names and an icon drawing. CountryName is chosen
 * from the current language setting, and OnLanguageChanged raises the notification that tells
 * bound views to read it again.
 */
using System.Windows.Media;

using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.Models.Server;

public class ServerByRequest : BaseServer
{
    public string CountryCode { get; set; }
    /// <summary>
    /// The setting is stripped of surrounding quotes and compared to "en" ignoring case, so
    /// "\"EN\"" selects English and any other value selects the Russian name.
    /// </summary>
    public string CountryName => SettingsProvider.Instance.GetSetting<string>("CurrentLanguage", null).Trim('"').Equals("en", StringComparison.OrdinalIgnoreCase) ? CountryNameEn: CountryNameRu;
    public string CountryNameRu { get; set; }
    public string CountryNameEn { get; set; }
    public DrawingImage IconPath { get; set; }

    public void OnLanguageChanged()
    {
        OnPropertyChanged(nameof(CountryName));
    }
}
