/*
 * Sets up the settings page: SubscriptionPage is shown first, then the settings view model's
 * navigation service is registered under the settings key and bound to the content control, and
 * the view model gets this page and the modal service. On a SignedOutMessage it resizes the main
 * window, closes the modal and sends the main window's navigation to onboarding, then the sign
 * page.
 */
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Extentions;
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Infrastructure.Providers;
using beltetro.ellaLin.Infrastructure.Services;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Pages.SettingsPages;
using beltetro.ellaLin.Services;
using beltetro.ellaLin.ViewModels;
using beltetro.ellaLin.ViewModels.SettingsPage;
using beltetro.ellaLin.WindowsOS;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;

namespace beltetro.ellaLin.Pages
{
	/// <summary>
	/// Interaction logic for SettingsPage.xaml
	/// </summary>
	public partial class SettingsPage : UserControl
	{
		MainWindow _mainWindow;

		public SettingsPage()
		{
			InitializeComponent();

			var pageTemplate = new SubscriptionPage();
			PageContentControl.Content = pageTemplate;

			var vm = OldViewModelLocator.SettingsViewModel;

			NavigationServiceFactory.Register(NavigationKeys.SettingsNavigation, vm.NavigationService);
			vm.NavigationService.SetContentControl(PageContentControl);
			vm.SettingsPage = this;

			vm.ModalService = AppServiceProvider.Provider.GetRequiredService<IModalService>();

			// WeakReferenceMessenger holds this page weakly, so the registration alone does not
			// keep it alive.
			WeakReferenceMessenger.Default.Register<SignedOutMessage>(this, OnSignedOut);
		}

		private void OnSignedOut(object recipient, SignedOutMessage message)
		{
			var navService = NavigationServiceFactory.Get(NavigationKeys.MainWindow);
			// Without a registered main-window navigation service nothing happens, not even the
			// resize or modal close.
			if (navService != null)
			{
				if (Application.Current.MainWindow is MainWindow window)
				{
					window.AnimateContentSize(900, 736);
				}

				var modal = AppServiceProvider.Provider.GetRequiredService<IModalService>();

				modal.Close();

				// The two navigations run in this order, leaving SignPage as the last one
				// navigated to.
				navService.NavigateTo<HostOnboardingPage>();
				navService.NavigateTo<SignPage>();
			}
		}
	}
}
