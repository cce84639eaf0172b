/*
 * Holds a process-wide dependency injection container behind static properties. Callers run
 * RegisterTypes, may add more singletons to the returned collection (for example through AddType),
 * and then call Build. Only after Build can any property be read, because each property resolves
 * from the built provider on every access. Every registration here is a singleton, so repeated
 * reads of a property return the same instance from one provider.
 */
using beltetro.ellaLin.Core.Data;
using beltetro.ellaLin.Core.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using beltetro.ellaLin.Models.Constants;
using beltetro.ellaLin.Models.Interfaces;
using System;

namespace beltetro.ellaLin.Core.Services;

public static class ServiceLocator
{
    /// <summary>
    /// Set by RegisterTypes and read only by Build, so registrations made after Build reach the
    /// container only if Build runs again.
    /// </summary>
    static IServiceCollection _services;
    /// <summary>
    /// Stays null until Build succeeds, so reading any property before then throws a
    /// NullReferenceException rather than a resolution error.
    /// </summary>
    static IServiceProvider _container;

    /// <summary>
    /// GetRequiredService throws InvalidOperationException when the requested type has no
    /// registration in the built provider.
    /// </summary>
    public static IServersService ServersService => _container.GetRequiredService<IServersService>();
    public static IHttpRequestBuilderFactory HttpRequestBuilderFactory => _container.GetRequiredService<IHttpRequestBuilderFactory>();
    public static IAuthService AuthService => _container.GetRequiredService<IAuthService>();
    public static ILogger Logger => _container.GetRequiredService<ILogger>();
    public static IVpnService VpnService => _container.GetRequiredService<IVpnService>();
    public static IpService IpService => _container.GetRequiredService<IpService>();
    public static VpnConnectService VpnConnectService => _container.GetRequiredService<VpnConnectService>();
    public static IAutomationService AutomationService => _container.GetRequiredService<IAutomationService>();
    public static IVpnConfigService VpnConfigService => _container.GetRequiredService<IVpnConfigService>();
    public static ThemeManager ThemeManager => _container.GetRequiredService<ThemeManager>();
    public static ITariffService TariffService => _container.GetRequiredService<ITariffService>();
    public static ISettingsService SettingsService => _container.GetRequiredService<ISettingsService>();
    public static IRegistryConnectionStateService RegistryConnectionStateService => _container.GetRequiredService<IRegistryConnectionStateService>();
    public static TextService TextService => _container.GetRequiredService<TextService>();
    public static AutoProtocolConnectService AutoProtocolConnectService => _container.GetRequiredService<AutoProtocolConnectService>();
    public static IServersRepository ServersRepository => _container.GetRequiredService<IServersRepository>();
    public static IRequestedCountriesRepository RequestedCountriesRepository => _container.GetRequiredService<IRequestedCountriesRepository>();
    public static IGlitchTipReportingService GlitchTipReportingService => _container.GetRequiredService<IGlitchTipReportingService>();

    public static IServiceCollection RegisterTypes()
    {
        // Each call starts a fresh collection and discards earlier registrations, while an already
        // built container keeps working until Build replaces it.
        _services = new ServiceCollection();

        // The factory itself is a singleton, and every context it creates uses the same SQLite
        // connection string.
        _services.AddDbContextFactory<AppDbContext>(options => options.UseSqlite(Constants.DataDbConnectionString), ServiceLifetime.Singleton);
        _services.AddSingleton<IServersRepository, ServersRepository>();
        _services.AddSingleton<IRequestedCountriesRepository, RequestedCountriesRepository>();

        _services.AddSingleton<IServersService, ServersService>();
        _services.AddSingleton<IHttpRequestBuilder, HttpRequestBuilder>();
        _services.AddSingleton<IHttpRequestBuilderFactory, HttpRequestBuilderFactory>();
        _services.AddSingleton<IAuthService, AuthService>();
        // The logger is constructed lazily, on its first resolution, with a fixed name.
        _services.AddSingleton<ILogger>(_ => new LoggerService("beltetro.ellaLin"));
        _services.AddSingleton<IVpnService, VpnService>();
        _services.AddSingleton<IpService>();
        _services.AddSingleton<VpnConnectService>();
        _services.AddSingleton<IAutomationService, AutomationService>();
        _services.AddSingleton<IVpnConfigService, VpnConfigService>();
        _services.AddSingleton<ThemeManager>();
        _services.AddSingleton<ITariffService, TariffService>();
        _services.AddSingleton<IRegistryConnectionStateService, RegistryConnectionStateService>();
        _services.AddSingleton<TextService>();
        _services.AddSingleton<AutoProtocolConnectService>();
        _services.AddSingleton<TextService>();
        _services.AddSingleton<IGlitchTipReportingService, GlitchTipReportingService>();


        return _services;
    }

    /// <summary>
    /// Declared as an extension method so that registrations can be chained on the collection
    /// returned by RegisterTypes.
    /// </summary>
    public static IServiceCollection AddType<T, TImpl>(this IServiceCollection services) where T : class where TImpl : class, T
    {
        services.AddSingleton<T, TImpl>();
        return services;
    }

    public static void Build()
    {
        // Without a prior RegisterTypes call this does nothing, and the container stays null.
        if (_services != null)
        {
            _container = _services.BuildServiceProvider();
        }
    }
}
