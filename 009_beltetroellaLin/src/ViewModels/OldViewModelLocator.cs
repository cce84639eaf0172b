/*
 * Static service locator for five page view models, all registered as singletons, so every
 * property read returns the same instance. RegisterTypes must run before any property is read,
 * because until then the container is null.
 */
using beltetro.ellaLin.ViewModels.Modals;
using beltetro.ellaLin.ViewModels.SettingsPage;
using beltetro.ellaLin.ViewModels.VpnSettings;

using Microsoft.Extensions.DependencyInjection;

using System;

namespace beltetro.ellaLin.ViewModels
{
	public class OldViewModelLocator
	{
		private static IServiceProvider _container;

		public static SettingsViewModel SettingsViewModel => _container.GetRequiredService<SettingsViewModel>();

		public static VpnSettingsViewModel VpnSettingsViewModel => _container.GetRequiredService<VpnSettingsViewModel>();

		public static GeneralPageViewModel GeneralPageViewModel => _container.GetRequiredService<GeneralPageViewModel>();

		public static AuthPageViewModel AuthPageViewModel => _container.GetRequiredService<AuthPageViewModel>();

        public static AutomationServersContentViewModel AutomationServersContentViewModel => _container.GetRequiredService<AutomationServersContentViewModel>();

        public static void RegisterTypes()
        {
			ServiceCollection services = new ServiceCollection();


			services.AddSingleton<SettingsViewModel>();

            services.AddSingleton<VpnSettingsViewModel>();

			services.AddSingleton<GeneralPageViewModel>();

			services.AddSingleton<AuthPageViewModel>();

			services.AddSingleton<AutomationServersContentViewModel>();


			_container = services.BuildServiceProvider();

			// Resolves, and thereby creates, three of the view models and calls their Initialize
			// in the order settings, general page, VPN settings; the auth and automation-servers
			// view models are created only on first access.
			Initialize();

        }

		private static void Initialize() 
		{
			SettingsViewModel.Initialize();

			GeneralPageViewModel.Initialize();

			VpnSettingsViewModel.Initialize();
        }
	}
}
