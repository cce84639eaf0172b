/*
 * Acts as a static locator for view models. RegisterTypes builds a
 * Microsoft.Extensions.DependencyInjection container with five singletons and then calls
 * Initialize on three of them. Each static property resolves from that container when read, so
 * every read returns the same instance. Reading a property before RegisterTypes has run goes to a
 * null container.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using beltetro.ellaLin.ViewModels.Modals;
using beltetro.ellaLin.ViewModels.SettingsPage;
using beltetro.ellaLin.ViewModels.VpnSettings;

namespace beltetro.ellaLin.ViewModels
{
    public class OldViewModelLocator
    {
        static IServiceProvider _container;

        public static SettingsViewModel SettingsViewModel
            => _container.GetRequiredService<SettingsViewModel>();

        public static VpnSettingsViewModel VpnSettingsViewModel =>
            _container.GetRequiredService<VpnSettingsViewModel>();
        
        public static GeneralPageViewModel GeneralPageViewModel =>
            _container.GetRequiredService<GeneralPageViewModel>();

        public static AuthPageViewModel AuthPageViewModel
            => _container.GetRequiredService<AuthPageViewModel>();
        
        public static AutomationServersContentViewModel AutomationServersContentViewModel => _container.GetRequiredService<AutomationServersContentViewModel>();

        public static void RegisterTypes()
        {
            var services = new ServiceCollection();
            services.AddSingleton<SettingsViewModel>();
            services.AddSingleton<VpnSettingsViewModel>();
            services.AddSingleton<GeneralPageViewModel>();
            services.AddSingleton<AuthPageViewModel>();
            services.AddSingleton<AutomationServersContentViewModel>();
            
            _container = services.BuildServiceProvider();

            Initialize();
        }

        static void Initialize()
        {
            // Only the settings, general-page and VPN settings view models are initialized here.
            // The auth and automation view models are created on first access with no further
            // setup.
            SettingsViewModel.Initialize();
            GeneralPageViewModel.Initialize();
            VpnSettingsViewModel.Initialize();
        }
    }
}
