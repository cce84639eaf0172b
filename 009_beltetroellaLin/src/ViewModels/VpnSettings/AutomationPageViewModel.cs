/*
 * View model for the automation settings page: shows the current auto-connect server's name and
 * opens a server-picker modal. The name is recomputed on each read, so the constructor subscribes
 * to language and selection-change messages and raises a property change that makes the view read
 * it again.
 */
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Infrastructure.Helpers;
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Infrastructure.Providers;
using beltetro.ellaLin.Models.Interfaces;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Messages.Server;
using beltetro.ellaLin.Modals;
using beltetro.ellaLin.ViewModels.Modals;
using Microsoft.Extensions.DependencyInjection;
using Application = System.Windows.Application;

namespace beltetro.ellaLin.ViewModels.VpnSettings;

public class AutomationPageViewModel : ViewModelBase
{
	/// <summary>
	/// Without an auto-connect server, this shows the localized prompt, or empty text if that
	/// resource is missing; commas become " ·", so "Berlin, DE" reads "Berlin · DE".
	/// </summary>
	public string SelectedAutomationServer =>
		ServersService.GetServerForAutoConnect()?.Name.Replace(",", " ·") ??
		Application.Current.TryFindResource("SelectAutoconnectServerString") as string ??
		string.Empty;

	public System.Windows.Input.ICommand OpenServersModalCommand { get; private set; }

	public AutomationPageViewModel()
	{
		OpenServersModalCommand = new RelayCommand(OpenServersModal);
		
		// The weak messenger holds this instance only weakly, so these subscriptions alone don't
		// keep it alive.
		WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, (_, _) => { OnPropertyChanged(nameof(SelectedAutomationServer)); });
		WeakReferenceMessenger.Default.Register<SelectedAutomationServerChangedMessage>(this, (_, _) => { OnPropertyChanged(nameof(SelectedAutomationServer)); });
	}

	private readonly IModalService _modalService = AppServiceProvider.Provider.GetRequiredService<IModalService>();
	private readonly ISettingsService _settingsService = AppServiceProvider.Provider.GetRequiredService<ISettingsService>();
	public IServersService ServersService { get; } = Core.Services.ServiceLocator.ServersService;
	
	private void OpenServersModal()
	{
		_modalService.Show(new StandardModalContext
		{
			Title = Application.Current.TryFindResource("ServersString") as string,
			Content = new AutomationServersContent()
		});
	}
}
