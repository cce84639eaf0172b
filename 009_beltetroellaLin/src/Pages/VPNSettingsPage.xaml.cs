/*
 * Shows GeneralPage first. It then gives the VPN settings navigation service to the view model and
 * binds that service to PageContentControlVPN, so later navigation replaces that content.
 */
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Pages.SettingsPages.VPNSettingsPages;
using beltetro.ellaLin.Services;
using beltetro.ellaLin.ViewModels;
using System.Windows.Controls;

namespace beltetro.ellaLin.Pages;

public partial class VPNSettingsPage : UserControl
{
    public VPNSettingsPage()
    {
        InitializeComponent();
        PageContentControlVPN.Content = new GeneralPage();
        // The result is cast to NavigationService, the type that provides the SetContentControl
        // call below.
        var navigationService = (NavigationService)NavigationServiceFactory.CreateOrGet(NavigationKeys.VpnSettingsNavigationKey, new NavigationService());
        OldViewModelLocator.VpnSettingsViewModel.NavigationService = navigationService;
        navigationService.SetContentControl(PageContentControlVPN);
    }
}
