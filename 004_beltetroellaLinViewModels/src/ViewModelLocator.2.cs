/*
 * Keeps one static dependency-injection container for the application's view models and exposes
 * each one through a static property. RegisterTypes must run once before any property is read. It
 * registers every view model as a singleton, builds the container, and then calls Initialize on a
 * fixed subset, so their message subscriptions and commands exist from startup. Each property
 * resolves from the same container, so repeated reads return the same instance.
 */
using beltetro.ellaLin.Settings;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace beltetro.ellaLin.ViewModels;

public class ViewModelLocator
{
    /// <summary>
    /// This is null until RegisterTypes runs, and reading any view-model property before then
    /// throws NullReferenceException.
    /// </summary>
    private static IServiceProvider _container;

    #region ViewModels


    /// <summary>
    /// GetRequiredService throws InvalidOperationException for a type that is not registered, so
    /// each property here needs a matching AddSingleton in RegisterTypes.
    /// </summary>
    public static RestoreCodesViewModel RestoreCodesViewModel => _container.GetRequiredService<RestoreCodesViewModel>();

    public static SplashPageViewModel SplashPageViewModel => _container.GetRequiredService<SplashPageViewModel>();

    public static MainViewModel MainViewModel => _container.GetRequiredService<MainViewModel>();

    public static ChangeIpAddressViewModel ChangeIpAddressViewModel => _container.GetRequiredService<ChangeIpAddressViewModel>();

    public static CheckIpAddressViewModel CheckIpAddressViewModel => _container.GetRequiredService<CheckIpAddressViewModel>();

    public static ServersPage.ServersViewModel ServersViewModel => _container.GetRequiredService<ServersPage.ServersViewModel>();

    public static SettingsPage.VpnProxySettings.GeneralViewModel GeneralViewModel => _container.GetRequiredService<SettingsPage.VpnProxySettings.GeneralViewModel>();

    public static SettingsPage.DeveloperViewModel DeveloperViewModel => _container.GetRequiredService<SettingsPage.DeveloperViewModel>();

    public static AuthViewModel AuthViewModel => _container.GetRequiredService<AuthViewModel>();

    public static PostAuthSelectCodeViewModel PostAuthSelectCodeViewModel => _container.GetRequiredService<PostAuthSelectCodeViewModel>();

    public static AnotherDeviceViewModel AnotherDeviceViewModel => _container.GetRequiredService<AnotherDeviceViewModel>();

    public static ProxyViewModel ProxyViewModel => _container.GetRequiredService<ProxyViewModel>();

    public static FavoriteViewModel FavoriteViewModel => _container.GetRequiredService<FavoriteViewModel>();

    public static SpeedtestViewModel SpeedtestViewModel => _container.GetRequiredService<SpeedtestViewModel>();

    public static SettingsPage.ThemeViewModel ThemeViewModel => _container.GetRequiredService<SettingsPage.ThemeViewModel>();

    public static SettingsPage.VpnProxySettings.L2TpPptpViewModel L2TpPptpViewModel => _container.GetRequiredService<SettingsPage.VpnProxySettings.L2TpPptpViewModel>();

    public static TariffsViewModel TariffsViewModel => _container.GetRequiredService<TariffsViewModel>();

    public static SettingsPage.LanguageViewModel LanguageViewModel => _container.GetRequiredService<SettingsPage.LanguageViewModel>();

    public static UpdateViewModel UpdateViewModel => _container.GetRequiredService<UpdateViewModel>();

    public static ServerByRequestViewModel ServerByRequestViewModel => _container.GetRequiredService<ServerByRequestViewModel>();

    public static NewUserViewModel NewUserViewModel => _container.GetRequiredService<NewUserViewModel>();

    public static SubscriptionViewModel SubscriptionViewModel => _container.GetRequiredService<SubscriptionViewModel>();

    public static SettingsPage.LogsViewModel LogsViewModel => _container.GetRequiredService<SettingsPage.LogsViewModel>();

    public static SettingsPage.VpnProxySettings.AutomationViewModel AutomationViewModel => _container.GetRequiredService<SettingsPage.VpnProxySettings.AutomationViewModel>();

    public static SettingsPage.AutoUpdateViewModel AutoUpdateViewModel => _container.GetRequiredService<SettingsPage.AutoUpdateViewModel>();

    public static SettingsPage.SettingsViewModel SettingsViewModel => _container.GetRequiredService<SettingsPage.SettingsViewModel>();

    public static AdditionalViewModel AdditionalViewModel => _container.GetRequiredService<AdditionalViewModel>();

    #endregion

    /// <summary>
    /// Calling this again builds a new container with fresh singletons and runs Initialize on those
    /// new instances; later property reads return the new ones.
    /// </summary>
    public static void RegisterTypes()
    {
        #region ViewModels
        var services = new ServiceCollection();

        // Register view models
        services.AddSingleton<RestoreCodesViewModel>();
        services.AddSingleton<SplashPageViewModel>();
        services.AddSingleton<MainViewModel>();
        services.AddSingleton<ChangeIpAddressViewModel>();
        services.AddSingleton<CheckIpAddressViewModel>();
        services.AddSingleton<ServersPage.ServersViewModel>();
        services.AddSingleton<SettingsPage.VpnProxySettings.GeneralViewModel>();
        services.AddSingleton<SettingsPage.DeveloperViewModel>();
        services.AddSingleton<AuthViewModel>();
        services.AddSingleton<PostAuthSelectCodeViewModel>();
        services.AddSingleton<AnotherDeviceViewModel>();
        services.AddSingleton<ProxyViewModel>();
        services.AddSingleton<FavoriteViewModel>();
        services.AddSingleton<SpeedtestViewModel>();
        services.AddSingleton<SettingsPage.ThemeViewModel>();
        services.AddSingleton<SettingsPage.VpnProxySettings.L2TpPptpViewModel>();
        services.AddSingleton<TariffsViewModel>();
        services.AddSingleton<SettingsPage.LanguageViewModel>();
        services.AddSingleton<UpdateViewModel>();
        services.AddSingleton<ServerByRequestViewModel>();
        services.AddSingleton<NewUserViewModel>();
        services.AddSingleton<SubscriptionViewModel>();
        services.AddSingleton<SettingsPage.LogsViewModel>();
        services.AddSingleton<SettingsPage.VpnProxySettings.AutomationViewModel>();
        services.AddSingleton<SettingsPage.AutoUpdateViewModel>();
        services.AddSingleton<SettingsPage.SettingsViewModel>();
        services.AddSingleton<AdditionalViewModel>();

        // By default the built provider creates each singleton on its first resolve, not here.
        _container = services.BuildServiceProvider();

        // This must follow the build, because every property it touches resolves through
        // _container.
        InitializeViewModels();
        #endregion
    }

    /// <summary>
    /// Reading each property creates that singleton and calls Initialize on it. Fifteen of the 27
    /// registered view models are initialized here; the rest are created on first use without an
    /// Initialize call from this class.
    /// </summary>
    static void InitializeViewModels()
    {
        MainViewModel.Initialize();
        GeneralViewModel.Initialize();
        AnotherDeviceViewModel.Initialize();
        ThemeViewModel.Initialize();
        ServersViewModel.Initialize();
        AuthViewModel.Initialize();
        TariffsViewModel.Initialize();
        NewUserViewModel.Initialize();
        SubscriptionViewModel.Initialize();
        ChangeIpAddressViewModel.Initialize();
        FavoriteViewModel.Initialize();
        LogsViewModel.Initialize();
        SettingsViewModel.Initialize();
        // Messages sent before this call reach no AutoUpdateViewModel handler, because Initialize
        // is where it subscribes.
        AutoUpdateViewModel.Initialize();
        ServerByRequestViewModel.Initialize();
    }
}
