/*
 * Groups servers by country for display. Setting CountryCode looks up a DrawingImage under that
 * key in the application resources and stores it as IconPath. CountryName has no setter and picks
 * the Russian or English name from the language setting on each read. Clone copies the display
 * fields and builds a new list holding the same Server instances. OnLanguageChanged and
 * RefreshFilteredServers are public hooks that raise notifications for the computed CountryName
 * and ServersCount.
 */
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Settings;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;

namespace beltetro.ellaLin.Models.Server;

public class CountryServer : BaseServer
{
    private string _countryCode;

    [JsonPropertyName("countryCode")]
    public string CountryCode
    {
        get => _countryCode;
        set
        {
            if (_countryCode != value)
            {
                _countryCode = value;
                // A null code is looked up under the empty key. A key with no resource, or with a
                // resource that is not a DrawingImage, leaves IconPath null.
                IconPath = System.Windows.Application.Current.Resources[_countryCode ?? ""] as DrawingImage;
            }
        }
    }

    [JsonPropertyName("countryName")]
    public string CountryName
    {
        get
        {
            // Only "ru" selects Russian; any other value, including a missing setting, gives the
            // English name.
            if (SettingsProvider.Instance.GetSetting<string>("CurrentLanguage", null) == "ru")
                return CountryNameRu;
            else
                return CountryNameEn;
        }
    }

    [JsonIgnore]
    public DrawingImage IconPath { get; private set; }

    [JsonPropertyName("servers")]
    public List<Server> Servers { get; set; }

    [JsonIgnore]
    public int ServersCount => Servers?.Count ?? 0;

    [JsonIgnore]
    public bool IsExpanded { get; set; }

    public string CountryNameRu { get; set; }
    public string CountryNameEn { get; set; }

    public CountryServer Clone()
    {
        CountryServer clonedServer = new()
        {
            CountryCode = this.CountryCode,
            CountryNameRu = this.CountryNameRu,
            CountryNameEn = this.CountryNameEn,
            IconPath = this.IconPath,
            IsExpanded = this.IsExpanded,
            Servers = new List<Server>()
        };

        foreach (var server in Servers)
        {
            clonedServer.Servers.Add(server);
        }

        return clonedServer;
    }

    public void OnLanguageChanged()
    {
        OnPropertyChanged(nameof(CountryName));
        OnPropertyChanged(nameof(ServersCount));
    }

    public void RefreshFilteredServers()
    {
        OnPropertyChanged(nameof(ServersCount));
    }
}
