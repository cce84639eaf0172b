/*
 * Static service locator for the core providers. RegisterTypes puts one Lazy wrapper per provider
 * type into a Microsoft.Extensions.DependencyInjection container, stores the built container in a
 * static field, then runs Initialize. Each static property resolves its Lazy wrapper and reads
 * Value, so a provider is built with its parameterless constructor on first access and the same
 * instance is returned afterwards. The container injects nothing into the providers; they reach
 * one another through these static properties. RegisterTypes must run before any property is read.
 */
using beltetro.ellaLin.Core.Providers.Protocols;
using Microsoft.Extensions.DependencyInjection;

namespace beltetro.ellaLin.Core.Providers;

public class ProviderLocator
{
    /// <summary>
    /// Null until RegisterTypes assigns it. The null-forgiving operator in the accessors only
    /// silences the compiler, so reading a provider before registration throws instead of returning
    /// null.
    /// </summary>
    private static IServiceProvider? _container;

    /// <summary>
    /// Every accessor follows this pattern: GetRequiredService returns the single registered Lazy
    /// instance, and Value creates the provider only on the first read. Lazy's default thread-safe
    /// mode means concurrent first reads still produce one instance.
    /// </summary>
    public static SynchronizationContextProvider SynchronizationContextProvider => _container!.GetRequiredService<Lazy<SynchronizationContextProvider>>().Value;

    public static ServersProvider ServersProvider => _container!.GetRequiredService<Lazy<ServersProvider>>().Value;

    public static JsonProvider JsonProvider => _container!.GetRequiredService<Lazy<JsonProvider>>().Value;

    public static RegionProvider RegionProvider => _container!.GetRequiredService<Lazy<RegionProvider>>().Value;

    public static ProxyProvider ProxyProvider => _container!.GetRequiredService<Lazy<ProxyProvider>>().Value;

    public static UpdateProvider UpdateProvider => _container!.GetRequiredService<Lazy<UpdateProvider>>().Value;

    public static L2TpPptpProvider L2TpPptpProvider => _container!.GetRequiredService<Lazy<L2TpPptpProvider>>().Value;

    public static NetworkProvider NetworkProvider => _container!.GetRequiredService<Lazy<NetworkProvider>>().Value;

    public static UrlProvider UrlProvider => _container!.GetRequiredService<Lazy<UrlProvider>>().Value;

    public static PingProvider PingProvider => _container!.GetRequiredService<Lazy<PingProvider>>().Value;

    public static TimerProvider TimerProvider => _container!.GetRequiredService<Lazy<TimerProvider>>().Value;

    public static ObfuscationProvider ObfuscationProvider => _container!.GetRequiredService<Lazy<ObfuscationProvider>>().Value;

    public static XrayProvider XrayProvider => _container!.GetRequiredService<Lazy<XrayProvider>>().Value;

    public static XrayLoopbackEndpointProvider XrayLoopbackEndpointProvider => _container!.GetRequiredService<Lazy<XrayLoopbackEndpointProvider>>().Value;

    public static LanguageProvider LanguageProvider => _container!.GetRequiredService<Lazy<LanguageProvider>>().Value;

    public static ReconnectProvider ReconnectProvider => _container!.GetRequiredService<Lazy<ReconnectProvider>>().Value;

    public static KillSwitchProvider KillSwitchProvider => _container!.GetRequiredService<Lazy<KillSwitchProvider>>().Value;

    public static LogsProvider LogsProvider => _container!.GetRequiredService<Lazy<LogsProvider>>().Value;

    public static SplitTunnelIpProvider SplitTunnelIpProvider => _container!.GetRequiredService<Lazy<SplitTunnelIpProvider>>().Value;

    public static SplitTunnelAppProvider SplitTunnelAppProvider => _container!.GetRequiredService<Lazy<SplitTunnelAppProvider>>().Value;

    public static VpnBypassProvider VpnBypassProvider => _container!.GetRequiredService<Lazy<VpnBypassProvider>>().Value;

    public static UserActivityProvider UserActivityProvider => _container!.GetRequiredService<Lazy<UserActivityProvider>>().Value;

    public static RetryTimeoutProvider RetryTimeoutProvider => _container!.GetRequiredService<Lazy<RetryTimeoutProvider>>().Value;

    /// <summary>
    /// A second call builds a new container with fresh Lazy wrappers. Later reads then get new
    /// provider instances, and Initialize runs on those, while references taken earlier keep
    /// pointing at the old ones.
    /// </summary>
    public static void RegisterTypes()
    {
        ServiceCollection serviceCollection = new();

        // The Lazy object itself is registered as the singleton instance, which is why the
        // accessors ask for Lazy<T> rather than T. No provider constructor runs here.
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

        // Must be assigned before Initialize, because Initialize reaches the providers through the
        // static properties that read this field.
        _container = serviceCollection.BuildServiceProvider();
        Initialize();
    }

    /// <summary>
    /// Forces construction and initialization of 11 of the 23 registered providers in this fixed
    /// order. The rest are created only when code first reads their property. If one provider's
    /// Initialize reads another through this locator, that other provider is created at that
    /// moment, regardless of its place in the list.
    /// </summary>
    private static void Initialize()
    {
        XrayLoopbackEndpointProvider.Initialize();
        ObfuscationProvider.Initialize();
        XrayProvider.Initialize();
        ReconnectProvider.Initialize();
        KillSwitchProvider.Initialize();
        L2TpPptpProvider.Initialize();
        VpnBypassProvider.Initialize();
        SynchronizationContextProvider.Initialize();
        LogsProvider.Initialize();
        SplitTunnelAppProvider.Initialize();
        UserActivityProvider.Initialize();
    }
}
