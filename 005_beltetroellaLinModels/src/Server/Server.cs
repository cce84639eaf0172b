/*
 * Model of one VPN server, deserialized from JSON with snake_case names, plus display state that
 * is never serialized. GetRandomPriority takes a priority from the service for the protocol in
 * settings, or else from the server's own field. Setting ping values refreshes the ping text and
 * signal bars, and the bars are coloured from Signal. The display name follows the CurrentLanguage
 * setting.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Settings;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;

namespace beltetro.ellaLin.Models.Server;

public class Server : BaseServer
{
    [JsonPropertyName("id")]
    public int? Id { get; set; }

    [JsonPropertyName("country_code")]
    public string? CountryCode { get; set; }

    [JsonPropertyName("name_en")]
    public string? NameEn { get; set; }

    [JsonPropertyName("name_ru")]
    public string? NameRu { get; set; }

    [JsonPropertyName("public_ips")]
    public List<string>? PublicIps { get; set; }

    [JsonPropertyName("random_priority")]
    public string? RandomPriority { get; set; }

    [JsonPropertyName("lan_ip")]
    public string? LanIp { get; set; }

    [JsonPropertyName("services")]
    public Dictionary<string, Service>? Services { get; set; }
    [JsonPropertyName("signal")]
    public int? Signal { get; set; }
    [JsonPropertyName("state")]
    public string? State { get; set; }

    [JsonIgnore]
    public CountryServer? CountryServer { get; set; }

    /// <summary>
    /// Three bars are built with 5, 9 and 13; UpdateSignalBars colours them in this order.
    /// </summary>
    [JsonIgnore]
    public ObservableCollection<SignalBar> SignalBars { get; set; } = new()
    { new (5), new(9), new(13) };

    [JsonIgnore]
    public int PriorityNumber { get; private set; } = -1;

    public int GetRandomPriority()
    {
        int randomPriority = -1;
        // Логика определения приоритета на основе выбранного протокола
        var protocolObj = SettingsProvider.Instance.TryGetSetting<byte>("Protocol", out var protocolValue);
        if (protocolObj)
        {
            if (Services?.TryGetValue(((VpnProtocol)protocolValue).ToString(), out var service) == true)
            {
                randomPriority = service.GetRandomPriority();
            }
        }

        // Falls back when there is no setting, no matching service, or the service returned -1.
        if (randomPriority == -1)
        {
            // Parsed once and cached. A null or non-numeric RandomPriority gives 0, and later
            // changes to RandomPriority are not read again.
            if (PriorityNumber == -1)
                PriorityNumber = int.TryParse(RandomPriority ?? "", out var priority) ? priority : 0;
            randomPriority = PriorityNumber;
        }

        return randomPriority;
    }

    [JsonIgnore]
    public int MinPing
    {
        get => _minPing;
        set
        {
            // Notifications fire only when the value really differs; PingInfo is raised as well
            // because it is built from this value.
            if (MinPing != value)
            {
                _minPing = value;
                OnPropertyChanged(nameof(MinPing));
                OnPropertyChanged(nameof(PingInfo));
            }
        }
    }

    [JsonIgnore]
    public int MaxPing
    {
        get => _maxPing;
        set
        {
            if (MaxPing != value)
            {
                _maxPing = value;
                OnPropertyChanged(nameof(MaxPing));
                OnPropertyChanged(nameof(PingInfo));
            }
        }
    }

    [JsonIgnore]
    public int AvgPing
    {
        get => _avgPing;
        set
        {
            if (AvgPing != value)
            {
                _avgPing = value;
                // The bars take their colours from Signal, not from this average.
                UpdateSignalBars();
                OnPropertyChanged(nameof(PingInfo));
            }
        }
    }

    /// <summary>
    /// Shows "..." until all three pings are non-zero. For example, min 20, avg 35 and max 50 give
    /// "min 20ms, avg 35ms, max 50ms".
    /// </summary>
    [JsonIgnore]
    public string PingInfo => MinPing != 0 && MaxPing != 0 && AvgPing != 0 ? $"min {MinPing}ms, avg {AvgPing}ms, max {MaxPing}ms" : "...";

    /// <summary>
    /// Only an exact "ru" selects NameRu; any other language value falls back to NameEn.
    /// </summary>
    [JsonIgnore]
    public string? Name =>
        SettingsProvider.Instance.GetSetting<string>("CurrentLanguage") switch
        {
            "ru" => NameRu,
            _ => NameEn
        };

    /// <summary>
    /// Текст, описывающий сервер для screen reader: «Название, В избранном» (если в избранном) либо просто «Название».
    /// </summary>
    [JsonIgnore]
    public override string? AccessibleName => IsFavorite
                                                     ? $"{Name}, {Application.Current.TryFindResource("InFavoritesString")}"
                                                     : $"{Name}";

    /// <summary>
    /// Подсказка для toggle-кнопки избранного.
    /// </summary>
    [JsonIgnore]
    public override string? AccessibleHelp =>
        Application.Current.TryFindResource("FavoriteToggleHintString")?.ToString()
        ?? string.Empty;

    public void UpdateSignalBars()
    {
        if (SignalBars == null || SignalBars.Count <= 0) return;

        var strength = GetSignalStrength(Signal);

        // Bars whose index is below the strength get the signal colour, and the rest turn light
        // grey. Signal 60 gives strength 2, so two bars use SignalBarNormalColor and the third
        // stays grey.
        for (var i = 0; i < SignalBars.Count; i++)
        {
            SignalBars[i].Color = i < strength
                ? GetPingColor(Signal)
                : Colors.LightGray;
        }
    }

    /// <summary>
    /// Raises a change for Name so that bindings read it again after the CurrentLanguage setting
    /// changes.
    /// </summary>
    public void UpdateName()
    {
        OnPropertyChanged(nameof(Name));
    }

    [JsonIgnore]
    private int _minPing;
    [JsonIgnore]
    private int _maxPing;
    [JsonIgnore]
    private int _avgPing;

    /// <summary>
    /// A null Signal matches no relational pattern, so it falls to the last arm and gives strength
    /// 3.
    /// </summary>
    private int GetSignalStrength(int? signal) =>
    signal switch
    {
        < 25 => 0,
        < 50 => 1,
        < 75 => 2,
        _ => 3
    };

    /// <summary>
    /// A null signal resolves to SignalBarEmptyColor, so all three bars use that colour.
    /// </summary>
    private Color GetPingColor(int? signal) =>
    signal switch
    {
        >= 75 => (Color)Application.Current.FindResource("SignalBarGoodColor"),
        >= 50 => (Color)Application.Current.FindResource("SignalBarNormalColor"),
        >= 25 => (Color)Application.Current.FindResource("SignalBarBadColor"),
        _ => (Color)Application.Current.FindResource("SignalBarEmptyColor")
    };

    [JsonIgnore]
    private List<TextSegment> _highlightText = new();
}
