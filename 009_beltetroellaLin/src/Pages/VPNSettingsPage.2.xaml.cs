/*
 * Shows the general VPN settings page first. It then registers a navigation service under the Vpn
 * key, gives it to the VPN settings view model and points it at the same content control.
 */
using System.Windows.Controls;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Services;
using beltetro.ellaLin.ViewModels;
using beltetro.ellaLin.Pages.SettingsPages.VPNSettingsPages;

namespace beltetro.ellaLin.Pages;

/// <summary>
/// Interaction logic for VPNSettingsPage.xaml
/// </summary>
public partial class VPNSettingsPage : UserControl
{
    public VPNSettingsPage()
    {
        InitializeComponent();

        PageContentControlVPN.Content = new GeneralPage();

        // CreateOrGet may return an existing instance, which the cast requires to be a
        // NavigationService.
        var nav = (NavigationService)NavigationServiceFactory.CreateOrGet(NavigationKeys.Vpn, new NavigationService());
        OldViewModelLocator.VpnSettingsViewModel.NavigationService = nav;

        nav.SetContentControl(PageContentControlVPN);
    }
}
