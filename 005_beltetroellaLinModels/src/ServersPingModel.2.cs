/*
 * Display row for one server's latency and speed check. The English and Russian names are set once
 * by initializers, and each set, like each LanguageChangedMessage, recomputes Name. The
 * millisecond figures, Mbps and the checking flag raise change notifications for the bound view.
 * CurrentIcon switches between the server's own IconPath and a shared ping icon, following the
 * hover state set through SetHover.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Settings;
using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace beltetro.ellaLin.Models;

public class ServersPingModel : ObservableObject
{
    private int _minMs;
    private int _avgMs;
    private int _maxMs;
    private int _isHovered;
    private double _mbps;
    private DrawingImage _currentIcon;
    private DrawingImage _iconPath;

    public ServersPingModel()
    {
        // The messenger throws on a second registration of the same recipient for the same message
        // type.
        if (!WeakReferenceMessenger.Default.IsRegistered<LanguageChangedMessage>(this))
        {
            WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, OnLanguageChanged);
        }
    }

    private string _name = string.Empty;
    public string Name
    {
        get => _name;
        private set => SetProperty(ref _name, value);
    }

    private readonly string _nameEn = string.Empty;
    public string NameEn
    {
        get => _nameEn;
        // An init accessor may assign a readonly field because it runs during object
        // initialization. Assigning the value the field already holds returns early and skips the
        // name update.
        init
        {
            if (_nameEn.Equals(value, StringComparison.InvariantCulture))
            {
                return;
            }

            _nameEn = value;
            UpdateName();
        }
    }

    private readonly string _nameRu = string.Empty;
    public string NameRu
    {
        get => _nameRu;
        init
        {
            if (_nameRu.Equals(value, StringComparison.InvariantCulture))
            {
                return;
            }

            _nameRu = value;
            UpdateName();
        }
    }

    private bool _isChecking = false;
    public bool IsChecking
    {
        get => _isChecking;
        set => SetProperty(ref _isChecking, value);
    }

    public bool IsCompleted { get; set; }

    public Server.Server SourceServer { get; set; }

    public int MinMs
    {
        get => _minMs;
        set => SetProperty(ref _minMs, value);
    }

    public int AvgMs
    {
        get => _avgMs;
        set => SetProperty(ref _avgMs, value);
    }

    public int MaxMs
    {
        get => _maxMs;
        set => SetProperty(ref _maxMs, value);
    }

    public double Mbps
    {
        get => _mbps;
        set => SetProperty(ref _mbps, value);
    }

    public DrawingImage IconPath
    {
        get => _iconPath;
        set
        {
            _iconPath = value;
            OnPropertyChanged(nameof(IconPath));
            UpdateCurrentIcon();
        }
    }

    /// <summary>
    /// Looked up in the application resources on every read; FindResource throws if the key is
    /// missing.
    /// </summary>
    public DrawingImage PingIconPath => System.Windows.Application.Current.FindResource("PingServerIcon") as DrawingImage;

    public DrawingImage CurrentIcon
    {
        get => _currentIcon;
        set => SetProperty(ref _currentIcon, value);
    }

    public int IsHovered
    {
        get => _isHovered;
        private set
        {
            if (SetProperty(ref _isHovered, value))
            {
                UpdateCurrentIcon();
            }
        }
    }

    /// <summary>
    /// Only 0, 1 and 2 are accepted; any other number keeps the current state, so SetHover(5)
    /// changes nothing.
    /// </summary>
    public void SetHover(int hover)
    {
        IsHovered = hover switch
        {
            0 => 0,
            1 => 1,
            2 => 2,
            _ => IsHovered,
        };
    }

    private void OnLanguageChanged(object recipient, LanguageChangedMessage message)
    {
        UpdateName(message.LanguageCode);
    }

    /// <summary>
    /// When no code is given, reads the stored language and trims surrounding double quotes. Only
    /// "en" selects NameEn, so any other code, including "ru", shows NameRu.
    /// </summary>
    private void UpdateName(string languageCode = "")
    {
        if (string.IsNullOrEmpty(languageCode))
        {
            languageCode = SettingsProvider.Instance.GetSetting<string>("CurrentLanguage", null).Trim('\"');
        }

        Name = languageCode == "en" ? NameEn : NameRu;
    }

    private void UpdateCurrentIcon()
    {
        int hover = IsHovered;
        // States 1 and 2 both show the ping icon; state 0 shows the server's own icon.
        bool isButtonHovered = hover is 1 or 2;
        CurrentIcon = isButtonHovered ? PingIconPath : IconPath;
    }
}
