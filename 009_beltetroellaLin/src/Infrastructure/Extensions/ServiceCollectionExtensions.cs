/*
 * Registers the app's services, main window and pages with the dependency-injection container, all
 * as singletons, so each resolves to one shared instance for the provider's lifetime.
 * ConfigureAppServices covers services and ConfigureViewModels covers view models and views.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Pages;
using beltetro.ellaLin.Services;
using beltetro.ellaLin.ViewModels;

namespace beltetro.ellaLin.Infrastructure.Extensions;

public static class ServiceCollectionExtensions
{
    public static void ConfigureAppServices(this IServiceCollection services)
    {
        services.AddSingleton<ITariffService, TariffService>();

        services.AddSingleton<NotificationService>();
        services.AddSingleton<WatcherService>();
        // The factory runs on first resolution and casts Application.Current.MainWindow. That
        // window must already be set and must implement INavigationHost at that point: a null
        // window yields a cached null, and another type throws InvalidCastException.
        services.AddSingleton<INavigationHost>(_ => (INavigationHost)Application.Current.MainWindow!);
        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<IModalService, ModalService>();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<VpnStateInterceptionService>();
    }

    public static void ConfigureViewModels(this IServiceCollection services)
    {
        // An explicit factory builds ModalViewModel with the IModalService singleton registered
        // above, so both share one modal service instance.
        services.AddSingleton<ModalViewModel>(provider =>
        {
            var modalService = provider.GetRequiredService<IModalService>();
            return new ModalViewModel(modalService);
        });
        services.AddSingleton<MainWindow>();
        services.AddSingleton<ServersPage>();
        services.AddSingleton<ServersListPage>();
        services.AddSingleton<FavouriteServersPage>();
    }
}
