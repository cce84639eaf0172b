using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Settings;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using AppLogger = beltetro.ellaLin.Models.Interfaces.ILogger;

namespace beltetro.ellaLin.Tests.CoreVpn;

/// <summary>
/// Builds ServiceLocator and ProviderLocator once, as App does, with the settings the VPN side
/// reads. A ChangeSettingsMessage is confirmed at once, as the program's settings service does.
/// </summary>
internal static class CoreVpnSetup
{
    private static readonly object Store = new();

    private static readonly Lazy<bool> Built = new(() =>
    {
        SettingsProvider.Instance.Initialize([]);
        WeakReferenceMessenger.Default.Register<ChangeSettingsMessage>(Store, (_, m) => Set(m.Key, m.Value));
        Set("SelectedCode", "CODE1");
        Set("DnsServer", "9.9.9.9");
        Set("ProxyHost", string.Empty);
        Set("Obfuscations", string.Empty);
        Set("LocalNetworkEnabled", true);
        Set("CurrentLanguage", "en");
        // The program's logger writes files; this one keeps the lines for the tests to read.
        ServiceLocator.RegisterTypes().AddSingleton<AppLogger>(Log);
        ServiceLocator.Build();
        ProviderLocator.RegisterTypes();
        return true;
    });

    public static readonly LinesLogger Log = new();

    public static void Ensure() => _ = Built.Value;

    /// <summary>
    /// Server's constructor draws signal bars with WPF colours, so the test's servers skip it.
    /// </summary>
    public static Server NewServer(int id, string service, Service value, string? lanIp = null)
    {
        var server = (Server)RuntimeHelpers.GetUninitializedObject(typeof(Server));
        server.Id = id;
        server.LanIp = lanIp;
        server.Services = new() { [service] = value };
        return server;
    }

    public static void Set(string key, object value) => WeakReferenceMessenger.Default.Send(new SettingsChangedMessage(key, value));
}

internal sealed class LinesLogger : AppLogger, VpnManager.Abstracts.Interfaces.ILogger
{
    public readonly ConcurrentQueue<string> Lines = new();

    public void Log(string message, string? fileName = null) => Lines.Enqueue(message);

    public void LogError(string message) => Lines.Enqueue(message);

    public void LogInformation(string message) => Lines.Enqueue(message);
}

[CollectionDefinition(nameof(CoreVpnSetup), DisableParallelization = true)]
public class CoreVpnCollection;
