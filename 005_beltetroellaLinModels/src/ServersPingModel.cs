/*
 * Bindable row of a ping and speed test for one server, holding the localized name, latency and
 * throughput results, queue and progress flags, and the icon to show. Name is chosen from NameEn
 * or NameRu when either is initialized, and again on each language-change message. MinMs, AvgMs,
 * MaxMs, Mbps, IsQueued and IsCompleted re-raise AccessibleDescription when their value changes.
 * IsQueued, IconPath and IconState recompute CurrentIcon, which shows the shared ping icon while
 * the server is queued or IconState is not Ready.
 */
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.Models;

public class ServersPingModel : ObservableObject
{
   private int _minMs;
   private int _avgMs;
   private int _maxMs;
   private PingIconState _iconState;
   private bool _isCompleted;
   private bool _isQueued;
   private double _mbps;
   private DrawingImage _currentIcon;
   private DrawingImage? _iconPath;
   private bool _isChecking;
   private readonly string _nameEn = string.Empty;
   private readonly string _nameRu = string.Empty;

   public string Name { get; private set; } = string.Empty;

   public ServersPingModel()
   {
      // Check if the object is already registered to avoid duplicate registrations
      if (!WeakReferenceMessenger.Default.IsRegistered<LanguageChangedMessage>(this))
      {
         WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, OnLanguageChanged);
      }
   }

   public string NameEn
   {
      get => _nameEn; init
      {
         // Unchanged values skip the refresh. Each init calls UpdateName, which reads the
         // CurrentLanguage setting, so that setting must exist when the object is created.
         if (_nameEn.Equals(value, StringComparison.InvariantCulture))
            return;
         _nameEn = value;
         UpdateName();
      }
   }

   public string NameRu
   {
      get => _nameRu; init
      {
         if (_nameRu.Equals(value, StringComparison.InvariantCulture))
            return;
         _nameRu = value;
         UpdateName();
      }
   }

   public bool IsChecking
   {
      get => _isChecking;
      set => SetProperty(ref _isChecking, value);
   }
   public bool IsQueued
   {
      get => _isQueued;
      set
      {
         if (SetProperty(ref _isQueued, value))
         {
            OnPropertyChanged(nameof(AccessibleDescription));
            UpdateCurrentIcon();
         }
      }
   }

   public bool IsCompleted
   {
      get => _isCompleted;
      set
      {
         if (SetProperty(ref _isCompleted, value))
         {
            OnPropertyChanged(nameof(AccessibleDescription));
         }
      }
   }
   public Server.Server SourceServer {get; set;}
   public int MinMs
   {
      get => _minMs;
      set
      {
         if (SetProperty(ref _minMs, value))
         {
            OnPropertyChanged(nameof(AccessibleDescription));
         }
      }
   }

   public int AvgMs
   {
      get => _avgMs;
      set
      {
         if (SetProperty(ref _avgMs, value))
         {
            OnPropertyChanged(nameof(AccessibleDescription));
         }
      }
   }

   public int MaxMs
   {
      get => _maxMs;
      set
      {
         if (SetProperty(ref _maxMs, value))
         {
            OnPropertyChanged(nameof(AccessibleDescription));
         }
      }
   }
   
   public double Mbps
   {
      get => _mbps;
      set
      {
         if (SetProperty(ref _mbps, value))
         {
            OnPropertyChanged(nameof(AccessibleDescription));
         }
      }
   }

   public string AccessibleDescription
   {
      get
      {
         if (!IsCompleted)
            return Name + ", " + (IsQueued ? GetLocalized("QueuedString") : GetLocalized("NotTestedString"));

         // After completion, with resources missing, labels fall back to their keys, for example
         // "Srv1, MinPingName 12, AvgPingName 20, MaxPingName 35, DownloadSpeedName 48.5".
         return Name + ", " +
                (IsQueued ? GetLocalized("QueuedString") + ", " : string.Empty) +
                $"{GetLocalized("MinPingName")} {MinMs}, " +
                $"{GetLocalized("AvgPingName")} {AvgMs}, " +
                $"{GetLocalized("MaxPingName")} {MaxMs}, " +
                $"{GetLocalized("DownloadSpeedName")} {Mbps}";
      }
   }

   private static string GetLocalized(string key)
   {
      // A missing resource falls back to the key itself rather than failing.
      return Application.Current.TryFindResource(key)?.ToString() ?? key;
   }

   public DrawingImage? IconPath
   {
      get => _iconPath; set
      {
         // Notifies on every assignment, even when the same image is set again.
         _iconPath = value;
         OnPropertyChanged(nameof(IconPath));
         UpdateCurrentIcon();
      }
   }

   /// <summary>
   /// FindResource throws if PingServerIcon is missing, unlike the TryFindResource lookups.
   /// </summary>
   public DrawingImage? PingIconPath => Application.Current.FindResource("PingServerIcon") as DrawingImage;

   public DrawingImage CurrentIcon
   {
      get => _currentIcon; set => SetProperty(ref _currentIcon, value);
   }

   public PingIconState IconState
   {
      get => _iconState;
      set
      {
         if(SetProperty(ref _iconState, value))
         {
            UpdateCurrentIcon();
         }
      }
   }

   private void OnLanguageChanged(object recipient, LanguageChangedMessage message)
   {
      UpdateName(message.LanguageCode);
   }

   private void UpdateName(string languageCode = "")
   {
      if (string.IsNullOrEmpty(languageCode))
      {
         // Surrounding double quotes are trimmed from the stored value; a null setting throws on
         // Trim.
         languageCode = SettingsProvider.Instance.GetSetting<string>("CurrentLanguage")!.Trim('"');
      }
      // Only "en" selects NameEn; "ru" and any other code select NameRu.
      Name = languageCode == "en" ? NameEn : NameRu;
      OnPropertyChanged(nameof(Name));
      OnPropertyChanged(nameof(AccessibleDescription));
   }

   private void UpdateCurrentIcon()
   {
      // Shows the ping icon while queued or while IconState is anything but Ready, and the
      // server's own IconPath otherwise.
      CurrentIcon = IsQueued || IconState != PingIconState.Ready ? PingIconPath! : IconPath!;
   }
}
