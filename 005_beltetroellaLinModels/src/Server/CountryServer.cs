/*
 * A country entry in the server list, deserialized from JSON with its servers and both localized
 * names. Setting CountryCode also looks up a same-named image among the application resources.
 * CountryName picks the Russian or English name from the CurrentLanguage setting on each read.
 * AvailableServers is filled from outside, and callers invoke RefreshFilteredServers or
 * OnLanguageChanged so bindings re-read the derived values.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;
using beltetro.ellaLin.Settings;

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
            // A missing key, or a resource that is not a DrawingImage, leaves IconPath null.
            IconPath = Application.Current.Resources[_countryCode ?? string.Empty] as DrawingImage;
         }
      }
   }

   [JsonPropertyName("countryName")]
   public string? CountryName
   {
      get
      {
         return SettingsProvider.Instance.GetSetting<string>("CurrentLanguage") == "ru" ? CountryNameRu : CountryNameEn;
      }
   }

   public string CountryNameRu { get; set; }
   public string CountryNameEn { get; set; }

   [JsonIgnore]
   public DrawingImage? IconPath { get; private set; }

   [JsonPropertyName("servers")]
   public List<Server> Servers { get; set; }

   [JsonIgnore]
   public List<Server> AvailableServers { get; set; } = [];

   [JsonIgnore]
   public int ServersCount => AvailableServers.Count;

   [JsonIgnore]
   public bool IsExpanded { get; set; }

   public CountryServer Clone()
   {
      // CountryCode is set first, so its lookup runs, and then IconPath is copied over it. Servers
      // becomes a new list holding the same Server objects. AvailableServers starts empty and
      // IsFavorite starts false. Servers must be non-null or the loop throws.
      CountryServer cloned = new CountryServer
      {
         CountryCode = CountryCode,
         CountryNameRu = CountryNameRu,
         CountryNameEn = CountryNameEn,
         IconPath = IconPath,
         IsExpanded = IsExpanded,
         Servers = [],
      };
      foreach (Server server in Servers)
      {
         cloned.Servers.Add(server);
      }
      return cloned;
   }

   public void OnLanguageChanged()
   {
      OnPropertyChanged(nameof(CountryName));
      OnPropertyChanged(nameof(ServersCount));
   }

   public void RefreshFilteredServers()
   {
      OnPropertyChanged(nameof(AvailableServers));
      // AvailableServers raises no notification of its own, so this is called after it changes.
      OnPropertyChanged(nameof(ServersCount));
   }
}
