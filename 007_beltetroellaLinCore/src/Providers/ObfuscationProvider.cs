#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Settings;

namespace beltetro.ellaLin.Core.Providers;

public class ObfuscationProvider
{
    private const char Delimiter = '|';

    // Дополнительный метод для выполнения отложенной нагрузки доступа к настройкам
    public void Initialize()
    {
        // Registration comes before the initial load, so a change broadcast after the load is not
        // missed.
        CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Register<beltetro.ellaLin.Settings.SettingsChangedMessage>(
            this, OnSettingsChanged);

        var obfuscations = SettingsProvider.Instance.GetSetting("Obfuscations", null as string);
        if (!string.IsNullOrEmpty(obfuscations))
        {
            foreach (var obfuscation in obfuscations.Split(Delimiter))
            {
                Obfuscations.Add(obfuscation);
            }
        }
    }

    public HashSet<string> Obfuscations { get; } = new(StringComparer.OrdinalIgnoreCase);

    public bool AnyObfuscation(params VpnObfuscation[] obfuscations) => obfuscations.Any(AnyObfuscation);
    public bool AnyObfuscation(VpnObfuscation obfuscation) => AnyObfuscation(obfuscation.ToString());

    public bool AnyObfuscation(params string[] obfuscations) => obfuscations.Any(AnyObfuscation);
    public bool AnyObfuscation(string obfuscation) => Obfuscations.Contains(obfuscation);

    public bool IsDisableObfuscationForbidden(string except = "")
    {
        if (string.IsNullOrWhiteSpace(except))
        {
            return false;
        }

        var result = false;

        // Если обфускация не одна в текущем протоколе, то отключать последнюю запрещено
        var selectedProtocol = (VpnProtocol)SettingsProvider.Instance.GetSetting("Protocol", (byte)VpnProtocol.IkeV2);

        if (Constants.SupportedObfuscations.TryGetValue(selectedProtocol, out var protocolObfuscations))
        {
            var count = protocolObfuscations.Count(o =>
                !o.Equals(except, StringComparison.OrdinalIgnoreCase) && Obfuscations.Contains(o));
            result = Obfuscations.Contains(except) && count == 0;
        }

        return result;
    }

    /// <summary>
    /// Overwrites the whole setting, including names that belong to other protocols.
    /// </summary>
    public void SaveObfuscations(List<VpnObfuscation> obfuscations)
    {
        CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(
            new beltetro.ellaLin.Settings.ChangeSettingsMessage(
                "Obfuscations",
                string.Join('|'.ToString(), obfuscations)));
    }

    public void SaveProtocolObfuscations(VpnProtocol protocol, IEnumerable<VpnObfuscation> obfuscations)
    {
        CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(
            new beltetro.ellaLin.Settings.ChangeSettingsMessage(
                "Obfuscations",
                string.Join('|'.ToString(), MergeProtocolObfuscations(Obfuscations, protocol, obfuscations))));
    }

    /// <summary>
    /// Drops every name the protocol supports from current, keeps the rest in order, then appends
    /// the requested ones not already present. For current [X, A], supported {A, B} and request
    /// [B], the result is [X, B].
    /// </summary>
    internal static List<string> MergeProtocolObfuscations(
        IEnumerable<string> current,
        VpnProtocol protocol,
        IEnumerable<VpnObfuscation> obfuscations)
    {
        var protocolObfuscations = Constants.SupportedObfuscations.TryGetValue(protocol, out var supported)
            ? new HashSet<string>(supported, StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var merged = current
            .Where(o => !protocolObfuscations.Contains(o))
            .ToList();

        foreach (var obfuscation in obfuscations.Select(o => o.ToString()))
        {
            if (!merged.Contains(obfuscation, StringComparer.OrdinalIgnoreCase))
            {
                merged.Add(obfuscation);
            }
        }

        return merged;
    }

    public string GetObfuscations(VpnProtocol protocol)
    {
        var result = string.Empty;

        if (Constants.SupportedObfuscations.TryGetValue(protocol, out var protocolObfuscations))
        {
            // Output order follows the protocol's supported list, not the set's order. It is empty
            // when nothing matches or the protocol has no entry.
            var obfuscations = protocolObfuscations
                .Where(o => Obfuscations.Contains(o))
                .ToArray();

            switch (obfuscations.Length)
            {
                case 0:
                    break;
                case 1:
                    result = obfuscations[0];
                    break;
                default:
                    var sb = new StringBuilder();
                    for (var i = 0; i < obfuscations.Length; i++)
                    {
                        if (i > 0)
                        {
                            sb.Append(Delimiter);
                        }

                        sb.Append(obfuscations[i]);
                    }

                    result = sb.ToString();
                    break;
            }
        }

        return result;
    }

    private void OnSettingsChanged(object recipient, SettingsChangedMessage message)
    {
        // Values that are not strings are ignored, but an empty or whitespace string clears the
        // set.
        if (message.Key.Equals("Obfuscations", StringComparison.Ordinal) &&
            message.Value is string obfuscations)
        {
            Obfuscations.Clear();
            if (!string.IsNullOrWhiteSpace(obfuscations))
            {
                // Empty segments such as those in "a||b" are skipped here.
                foreach (var o in obfuscations.Split(Delimiter, StringSplitOptions.RemoveEmptyEntries))
                {
                    Obfuscations.Add(o);
                }
            }
        }
    }
}
