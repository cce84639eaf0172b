/*
 * Models one server read from JSON, plus display state marked JsonIgnore so it is not serialized.
 * GetRandomPriority prefers the priority of the service matching the saved "Protocol" setting and
 * otherwise falls back to the parsed random_priority text, which is cached in PriorityNumber. The
 * ping setters refresh PingInfo, and the AvgPing setter also recolors the signal bars. The bar
 * colors come from Signal, not from ping. Name and the bar colors read the language setting and
 * application resources each time they are evaluated.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.Models.Server;

public class Server : BaseServer
{
    /// <summary>
    /// UpdateSignalBars colors these bars in index order, lighting bar i only when i is below the
    /// computed strength of 0 to 3.
    /// </summary>
    [JsonIgnore] public ObservableCollection<SignalBar> SignalBars { get; set; } =
    [
        new(5),
        new(9),
        new(13)
    ];

    /// <summary>
    /// -1 marks the value as not parsed yet; the first fallback in GetRandomPriority fills it, and
    /// after that RandomPriority is not parsed again.
    /// </summary>
    [JsonIgnore] public int PriorityNumber { get; private set; } = -1;

    [JsonIgnore] private List<TextSegment> _highlightText = [];
    [JsonIgnore] private int _minPing;
    [JsonIgnore] private int _maxPing;
    [JsonIgnore] private int _avgPing;

    [JsonPropertyName("id")]
    public int? Id { get; set; }

    [JsonPropertyName("country_code")]
    public string CountryCode { get; set; }

    [JsonPropertyName("name_en")]
    public string NameEn { get; set; }

    [JsonPropertyName("name_ru")]
    public string NameRu { get; set; }

    [JsonPropertyName("public_ips")]
    public List<string> PublicIps { get; set; }

    [JsonPropertyName("random_priority")]
    public string RandomPriority { get; set; }

    [JsonPropertyName("lan_ip")]
    public string LanIp { get; set; }

    [JsonPropertyName("services")]
    public Dictionary<string, Service> Services { get; set; }

    [JsonPropertyName("signal")]
    public int? Signal { get; set; }

    [JsonPropertyName("state")]
    public string State { get; set; }

    [JsonIgnore] public CountryServer CountryServer { get; set; }

    /// <summary>
    /// Example: with Protocol set, the byte is cast to VpnProtocol and its name is used as the
    /// Services key. A matching service's priority is returned unless it is -1. Otherwise
    /// RandomPriority "7" yields 7, while null or "abc" yields 0.
    /// </summary>
    public int GetRandomPriority()
    {
        var priority = -1;

        // A missing setting, null Services or an absent key all leave priority at -1, which sends
        // control to the fallback below.
        if (SettingsProvider.Instance.TryGetSetting("Protocol", out byte protocolCode))
            if (Services?.TryGetValue(((VpnProtocol)protocolCode).ToString(), out var service) == true)
                priority = service.GetRandomPriority();

        // A matching service that itself reports -1 also falls back to the cached server-level
        // priority.
        if (priority == -1)
        {
            if (PriorityNumber == -1)
                PriorityNumber = int.TryParse(RandomPriority ?? "", out var v) ? v : 0;

            priority = PriorityNumber;
        }

        return priority;
    }

    [JsonIgnore]
    public int MinPing
    {
        get => _minPing;
        set
        {
            if (Equals(MinPing, value))
                return;
            _minPing = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(PingInfo));
        }
    }

    [JsonIgnore]
    public int MaxPing
    {
        get => _maxPing;
        set
        {
            if (Equals(MaxPing, value))
                return;
            _maxPing = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(PingInfo));
        }
    }

    [JsonIgnore]
    public int AvgPing
    {
        get => _avgPing;
        set
        {
            if (Equals(AvgPing, value))
                return;
            _avgPing = value;
            UpdateSignalBars();
            OnPropertyChanged(nameof(PingInfo));
        }
    }

    [JsonIgnore]
    public string PingInfo =>
        MinPing != 0 && MaxPing != 0 && AvgPing != 0 ? $"min {MinPing}ms, avg {AvgPing}ms, max {MaxPing}ms" : "...";

    [JsonIgnore]
    public string Name =>
        SettingsProvider.Instance.GetSetting<string>("CurrentLanguage", null) == "ru" ? NameRu : NameEn;

    /// <summary>
    /// Example: Signal 60 gives strength 2, so bars 0 and 1 get the normal color and bar 2 gets
    /// light gray. A null Signal matches no relational case, so strength is 3 and all bars get the
    /// empty color.
    /// </summary>
    public void UpdateSignalBars()
    {
        if (SignalBars is not { Count: > 0 })
            return;
        var strength = GetSignalStrength(Signal);

        for (var i = 0; i < SignalBars.Count; i++)
            SignalBars[i].Color = i < strength ? GetPingColor(Signal) : Colors.LightGray;
    }

    /// <summary>
    /// Name is computed and raises no change notification on its own, so this must be called after
    /// the language changes for bound views to update.
    /// </summary>
    public void UpdateName()
    {
        OnPropertyChanged(nameof(Name));
    }

    /// <summary>
    /// The ranges match the thresholds in GetPingColor; null fails every relational pattern and
    /// falls to the default of 3.
    /// </summary>
    private int GetSignalStrength(int? signal)
    {
        switch (signal)
        {
            case < 25:
                return 0; // 0-24
            case < 50:
                return 1; // 25-49
            case < 75:
                return 2; // 50-74
            default:
                return 3; // 75-100
        }
    }

    /// <summary>
    /// Each band reads a Color resource by key, and FindResource throws when that key is absent
    /// from the application resources.
    /// </summary>
    private Color GetPingColor(int? signal)
    {
        switch (signal)
        {
            case null or < 25:
                return (Color)Application.Current.FindResource("SignalBarEmptyColor");
            case < 50:
                return (Color)Application.Current.FindResource("SignalBarBadColor");
            case < 75:
                return (Color)Application.Current.FindResource("SignalBarNormalColor");
            default:
                return (Color)Application.Current.FindResource("SignalBarGoodColor");
        }
    }
}
