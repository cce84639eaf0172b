/*
 * Keeps the application's view models in one Microsoft.Extensions.DependencyInjection container
 * and exposes each one as a static property. RegisterTypes registers every view model as a
 * singleton, builds the container, then calls Initialize on some of them. It must run before any
 * property is read, because each getter resolves from the static container. Each getter returns
 * the same instance for the life of that container.
 */
using System;
using beltetro.ellaLin.ViewModels.ServersPage;
using beltetro.ellaLin.ViewModels.SettingsPage;
using beltetro.ellaLin.ViewModels.SettingsPage.VpnProxySettings;
using Microsoft.Extensions.DependencyInjection;

namespace beltetro.ellaLin.ViewModels;

public class ViewModelLocator
{
    /// <summary>
    /// Null until RegisterTypes runs, so any property read before then throws
    /// NullReferenceException. Calling RegisterTypes again replaces it, which also creates new
    /// singleton instances.
    /// </summary>
    private static IServiceProvider _container;

    /// <summary>
    /// GetRequiredService throws InvalidOperationException for a type not registered in
    /// RegisterTypes, so each new property here needs a matching AddSingleton call.
    /// </summary>
    public static RestoreCodesViewModel RestoreCodesViewModel
    {
        get => _container.GetRequiredService<RestoreCodesViewModel>();
    }
    
    public static SplashPageViewModel SplashPageViewModel
    {
        get => _container.GetRequiredService<SplashPageViewModel>();
    }
    
    public static MainViewModel MainViewModel
    {
        get => _container.GetRequiredService<MainViewModel>();
    }

    public static ChangeIpAddressViewModel ChangeIpAddressViewModel
    {
        get => _container.GetRequiredService<ChangeIpAddressViewModel>();
    }

    public static CheckIpAddressViewModel CheckIpAddressViewModel
    {
        get => _container.GetRequiredService<CheckIpAddressViewModel>();
    }

    public static ServersViewModel ServersViewModel
    {
        get => _container.GetRequiredService<ServersViewModel>();
    }

    public static GeneralViewModel GeneralViewModel
    {
        get => _container.GetRequiredService<GeneralViewModel>();
    }

    public static DeveloperViewModel DeveloperViewModel
    {
        get => _container.GetRequiredService<DeveloperViewModel>();
    }

    public static AuthViewModel AuthViewModel
    {
        get => _container.GetRequiredService<AuthViewModel>();
    }
    
    public static PostAuthSelectCodeViewModel PostAuthSelectCodeViewModel
    {
        get => _container.GetRequiredService<PostAuthSelectCodeViewModel>();
    }

    public static AnotherDeviceViewModel AnotherDeviceViewModel
    {
        get => _container.GetRequiredService<AnotherDeviceViewModel>();
    }

    public static ProxyViewModel ProxyViewModel
    {
        get => _container.GetRequiredService<ProxyViewModel>();
    }

    public static FavoriteViewModel FavoriteViewModel
    {
        get => _container.GetRequiredService<FavoriteViewModel>();
    }

    public static SpeedtestViewModel SpeedtestViewModel
    {
        get => _container.GetRequiredService<SpeedtestViewModel>();
    }

    public static ThemeViewModel ThemeViewModel
    {
        get => _container.GetRequiredService<ThemeViewModel>();
    }

    public static L2TpPptpViewModel L2TpPptpViewModel
    {
        get => _container.GetRequiredService<L2TpPptpViewModel>();
    }

    public static TariffsViewModel TariffsViewModel
    {
        get => _container.GetRequiredService<TariffsViewModel>();
    }

    public static LanguageViewModel LanguageViewModel
    {
        get => _container.GetRequiredService<LanguageViewModel>();
    }

    public static UpdateViewModel UpdateViewModel
    {
        get => _container.GetRequiredService<UpdateViewModel>();
    }

    public static ServerByRequestViewModel ServerByRequestViewModel
    {
        get => _container.GetRequiredService<ServerByRequestViewModel>();
    }

    public static NewUserViewModel NewUserViewModel
    {
        get => _container.GetRequiredService<NewUserViewModel>();
    }

    public static SubscriptionViewModel SubscriptionViewModel
    {
        get => _container.GetRequiredService<SubscriptionViewModel>();
    }

    public static LogsViewModel LogsViewModel
    {
        get => _container.GetRequiredService<LogsViewModel>();
    }

    public static AutomationViewModel AutomationViewModel
    {
        get => _container.GetRequiredService<AutomationViewModel>();
    }

    public static AutoUpdateViewModel AutoUpdateViewModel
    {
        get => _container.GetRequiredService<AutoUpdateViewModel>();
    }

    public static AdditionalViewModel AdditionalViewModel
    {
        get => _container.GetRequiredService<AdditionalViewModel>();
    }

    public static PinCodeViewModel PinCodeViewModel
    {
        get => _container.GetRequiredService<PinCodeViewModel>();
    }

    /// <summary>
    /// Singletons are created lazily on first resolve, not at registration. A view model
    /// constructor can only receive parameters of types registered in this collection.
    /// </summary>
    public static void RegisterTypes()
    {
        var services = new ServiceCollection();

        services.AddSingleton<RestoreCodesViewModel>();
        
        services.AddSingleton<SplashPageViewModel>();

        services.AddSingleton<MainViewModel>();

        services.AddSingleton<ChangeIpAddressViewModel>();

        services.AddSingleton<CheckIpAddressViewModel>();

        services.AddSingleton<ServersViewModel>();

        services.AddSingleton<GeneralViewModel>();

        services.AddSingleton<DeveloperViewModel>();

        services.AddSingleton<AuthViewModel>();
        
        services.AddSingleton<PostAuthSelectCodeViewModel>();

        services.AddSingleton<AnotherDeviceViewModel>();

        services.AddSingleton<ProxyViewModel>();
        
        services.AddSingleton<FavoriteViewModel>();

        services.AddSingleton<SpeedtestViewModel>();
        
        services.AddSingleton<ThemeViewModel>();

        services.AddSingleton<L2TpPptpViewModel>();

        services.AddSingleton<TariffsViewModel>();

        services.AddSingleton<LanguageViewModel>();

        services.AddSingleton<UpdateViewModel>();

        services.AddSingleton<ServerByRequestViewModel>();

        services.AddSingleton<NewUserViewModel>();

        services.AddSingleton<SubscriptionViewModel>();

        services.AddSingleton<LogsViewModel>();

        services.AddSingleton<AutomationViewModel>();

        services.AddSingleton<AutoUpdateViewModel>();

        services.AddSingleton<AdditionalViewModel>();
        
        services.AddSingleton<PinCodeViewModel>();

        // The built provider does not see registrations added to services afterward.
        _container = services.BuildServiceProvider();
        
        // Must follow the build, because InitializeViewModels reads the static properties, which
        // resolve from _container.
        InitializeViewModels();
    }

    /// <summary>
    /// Reading each property here creates that singleton, and Initialize then sets it up, for
    /// example registering messenger handlers and building commands as AutoUpdateViewModel does.
    /// View models not listed here are created on first access with no Initialize call from here.
    /// Order matters for messages: a view model does not receive messages sent before its own
    /// Initialize has registered its handlers.
    /// </summary>
    private static void InitializeViewModels()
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

        CheckIpAddressViewModel.Initialize();

        FavoriteViewModel.Initialize();

        LogsViewModel.Initialize();
        
        // AutoUpdateViewModel registers with WeakReferenceMessenger in Initialize, which throws on
        // a second registration of the same instance, so it must appear in this list only once.
        AutoUpdateViewModel.Initialize();
        
        ServerByRequestViewModel.Initialize();
        
        PinCodeViewModel.Initialize();
        
        PostAuthSelectCodeViewModel.Initialize();
    }
}
