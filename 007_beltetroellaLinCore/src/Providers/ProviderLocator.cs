/*
 * Static registry that hands out one shared instance of each provider, built lazily through a
 * dependency-injection container. RegisterTypes fills a ServiceCollection with ready-made Lazy<T>
 * wrappers, builds the container, and then calls Initialize on a fixed subset of providers. Each
 * static property resolves its Lazy<T> and returns Value, so a provider is constructed on first
 * access and reused after that. Every property depends on RegisterTypes having run first.
 */
using beltetro.ellaLin.Core.Providers.Protocols;
using Microsoft.Extensions.DependencyInjection;

namespace beltetro.ellaLin.Core.Providers;

public class ProviderLocator
{
    /// <summary>
    /// Holds null until RegisterTypes assigns it, so any property read before that fails instead of
    /// returning a provider.
    /// </summary>
    private static IServiceProvider _container = null!;

    /// <summary>
    /// Every getter follows the same pattern: the container returns the registered Lazy instance,
    /// and Lazy's default thread-safe mode runs the parameterless constructor once even when
    /// threads race on first access.
    /// </summary>
    public static SynchronizationContextProvider SynchronizationContextProvider { get { return _container.GetRequiredService<Lazy<SynchronizationContextProvider>>().Value; } }
    public static ServersProvider ServersProvider { get { return _container.GetRequiredService<Lazy<ServersProvider>>().Value; } }
    public static JsonProvider JsonProvider { get { return _container.GetRequiredService<Lazy<JsonProvider>>().Value; } }
    public static RegionProvider RegionProvider { get { return _container.GetRequiredService<Lazy<RegionProvider>>().Value; } }
    public static ProxyProvider ProxyProvider { get { return _container.GetRequiredService<Lazy<ProxyProvider>>().Value; } }
    public static L2TpPptpProvider L2TpPptpProvider { get { return _container.GetRequiredService<Lazy<L2TpPptpProvider>>().Value; } }
    public static UpdateProvider UpdateProvider { get { return _container.GetRequiredService<Lazy<UpdateProvider>>().Value; } }
    public static NetworkProvider NetworkProvider { get { return _container.GetRequiredService<Lazy<NetworkProvider>>().Value; } }
    public static UrlProvider UrlProvider { get { return _container.GetRequiredService<Lazy<UrlProvider>>().Value; } }
    public static PingProvider PingProvider { get { return _container.GetRequiredService<Lazy<PingProvider>>().Value; } }
    public static TimerProvider TimerProvider { get { return _container.GetRequiredService<Lazy<TimerProvider>>().Value; } }
    public static ObfuscationProvider ObfuscationProvider { get { return _container.GetRequiredService<Lazy<ObfuscationProvider>>().Value; } }
    public static XrayProvider XrayProvider { get { return _container.GetRequiredService<Lazy<XrayProvider>>().Value; } }
    public static XrayLoopbackEndpointProvider XrayLoopbackEndpointProvider { get { return _container.GetRequiredService<Lazy<XrayLoopbackEndpointProvider>>().Value; } }
    public static LanguageProvider LanguageProvider { get { return _container.GetRequiredService<Lazy<LanguageProvider>>().Value; } }
    public static ReconnectProvider ReconnectProvider { get { return _container.GetRequiredService<Lazy<ReconnectProvider>>().Value; } }
    public static KillSwitchProvider KillSwitchProvider { get { return _container.GetRequiredService<Lazy<KillSwitchProvider>>().Value; } }
    public static LogsProvider LogsProvider { get { return _container.GetRequiredService<Lazy<LogsProvider>>().Value; } }
    public static SplitTunnelIpProvider SplitTunnelIpProvider { get { return _container.GetRequiredService<Lazy<SplitTunnelIpProvider>>().Value; } }
    public static SplitTunnelAppProvider SplitTunnelAppProvider { get { return _container.GetRequiredService<Lazy<SplitTunnelAppProvider>>().Value; } }
    public static VpnBypassProvider VpnBypassProvider { get { return _container.GetRequiredService<Lazy<VpnBypassProvider>>().Value; } }
    public static UserActivityProvider UserActivityProvider { get { return _container.GetRequiredService<Lazy<UserActivityProvider>>().Value; } }
    public static RetryTimeoutProvider RetryTimeoutProvider { get { return _container.GetRequiredService<Lazy<RetryTimeoutProvider>>().Value; } }

    public static void RegisterTypes()
    {
        var serviceCollection = new ServiceCollection();
        // The Lazy objects are registered as prebuilt singleton instances, so the container never
        // constructs providers itself; only Lazy.Value does.
        serviceCollection.AddSingleton(new Lazy<SynchronizationContextProvider>(() => new SynchronizationContextProvider()));
        serviceCollection.AddSingleton(new Lazy<ServersProvider>(() => new ServersProvider()));
        serviceCollection.AddSingleton(new Lazy<JsonProvider>(() => new JsonProvider()));
        serviceCollection.AddSingleton(new Lazy<RegionProvider>(() => new RegionProvider()));
        serviceCollection.AddSingleton(new Lazy<ProxyProvider>(() => new ProxyProvider()));
        serviceCollection.AddSingleton(new Lazy<L2TpPptpProvider>(() => new L2TpPptpProvider()));
        serviceCollection.AddSingleton(new Lazy<UpdateProvider>(() => new UpdateProvider()));
        serviceCollection.AddSingleton(new Lazy<NetworkProvider>(() => new NetworkProvider()));
        serviceCollection.AddSingleton(new Lazy<UrlProvider>(() => new UrlProvider()));
        serviceCollection.AddSingleton(new Lazy<PingProvider>(() => new PingProvider()));
        serviceCollection.AddSingleton(new Lazy<TimerProvider>(() => new TimerProvider()));
        serviceCollection.AddSingleton(new Lazy<ObfuscationProvider>(() => new ObfuscationProvider()));
        serviceCollection.AddSingleton(new Lazy<XrayLoopbackEndpointProvider>(() => new XrayLoopbackEndpointProvider()));
        serviceCollection.AddSingleton(new Lazy<XrayProvider>(() => new XrayProvider()));
        serviceCollection.AddSingleton(new Lazy<LanguageProvider>(() => new LanguageProvider()));
        serviceCollection.AddSingleton(new Lazy<ReconnectProvider>(() => new ReconnectProvider()));
        serviceCollection.AddSingleton(new Lazy<KillSwitchProvider>(() => new KillSwitchProvider()));
        serviceCollection.AddSingleton(new Lazy<LogsProvider>(() => new LogsProvider()));
        serviceCollection.AddSingleton(new Lazy<SplitTunnelIpProvider>(() => new SplitTunnelIpProvider()));
        serviceCollection.AddSingleton(new Lazy<SplitTunnelAppProvider>(() => new SplitTunnelAppProvider()));
        serviceCollection.AddSingleton(new Lazy<VpnBypassProvider>(() => new VpnBypassProvider()));
        serviceCollection.AddSingleton(new Lazy<UserActivityProvider>(() => new UserActivityProvider()));
        serviceCollection.AddSingleton(new Lazy<RetryTimeoutProvider>(() => new RetryTimeoutProvider()));

        // Building the container constructs no providers, since only the Lazy wrappers exist at
        // this point.
        _container = serviceCollection.BuildServiceProvider();
        
        // Runs after _container is assigned, because Initialize reaches providers through the same
        // static properties.
        Initialize();
    }

    /// <summary>
    /// Ten of the twenty-three providers are constructed and initialized here; the others are
    /// constructed only on their first property access and get no Initialize call from this class.
    /// </summary>
    private static void Initialize()
    {
        // Calls run in the listed order, and each property access constructs its provider just
        // before its Initialize; if a provider's Initialize reads one listed later, it gets an
        // instance that is constructed but not yet initialized.
        XrayLoopbackEndpointProvider.Initialize();
        ObfuscationProvider.Initialize();
        XrayProvider.Initialize();
        KillSwitchProvider.Initialize();
        L2TpPptpProvider.Initialize();
        VpnBypassProvider.Initialize();
        SynchronizationContextProvider.Initialize();
        LogsProvider.Initialize();
        SplitTunnelAppProvider.Initialize();
        // Calling RegisterTypes again replaces the container with fresh Lazy wrappers, so later
        // reads return new provider instances and this sequence runs again.
        UserActivityProvider.Initialize();
    }
}
