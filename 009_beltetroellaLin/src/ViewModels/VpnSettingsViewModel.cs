/*
 * Tracks which VPN settings sub-page is selected and navigates to it. The Navigate command parses
 * a page name, looks up the matching pre-built view and asks the assigned NavigationService to
 * show that view's type. Initialize subscribes to navigation messages so that navigating to the
 * general settings page resets the selection.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Pages.SettingsPages.VPNSettingsPages;

namespace beltetro.ellaLin.ViewModels
{
    public partial class VpnSettingsViewModel : ObservableObject
    {
        public Services.NavigationService NavigationService { get; set; }

        /// <summary>
        /// Until this runs, navigation messages are not received. The weak-reference messenger does
        /// not keep this view model alive.
        /// </summary>
        public void Initialize()
        {
            WeakReferenceMessenger.Default.Register<NavigatedMessage>(this, OnNavigated);
        }

        /// <summary>
        /// The source generator turns this field into the bindable SelectedPage property. The
        /// RelayCommand attribute below likewise generates NavigateCommand.
        /// </summary>
        [ObservableProperty] private VpnProxyPage _selectedPage;

        [RelayCommand]
        private void Navigate(string page)
        {
            // A name that does not parse, or parses to a page with no entry in _viewFactories, is
            // ignored: nothing navigates and the selection stays the same.
            if (System.Enum.TryParse<VpnProxyPage>(page, out var tab))
            {
                if (_viewFactories.TryGetValue(tab, out var view))
                {
                    var priority = ConvertVpnProxyPageToPageEnum(tab);
                    
                    // Only the view's type is passed, so the stored instance serves as a type key.
                    // If NavigationService is null nothing navigates, but SelectedPage is still
                    // updated.
                    NavigationService?.NavigateTo(view.GetType(), null, true, priority);
                    
                    SelectedPage = tab;
                }
            }
        }
       
        // Преобразование между VpnProxyPage и PagesEnum для удобства
        private PagesEnum ConvertVpnProxyPageToPageEnum(VpnProxyPage vpnProxyPage) => vpnProxyPage switch
        {
            VpnProxyPage.Automation => PagesEnum.AutomationSettings,
            _ => PagesEnum.None
        };
        private void OnNavigated(object? recipient, NavigatedMessage message)
        {
            if (message.Page == PagesEnum.GeneralSettings)
            {
                SelectedPage = VpnProxyPage.L2TP;
            }
        }

        /// <summary>
        /// All eight pages are constructed once, together with the view model, by this field
        /// initializer.
        /// </summary>
        private readonly Dictionary<VpnProxyPage, UserControl> _viewFactories = new()
        {
            { VpnProxyPage.General, new GeneralPage() },
            { VpnProxyPage.Additional, new AdditionalPage() },
            { VpnProxyPage.IKEV2, new Ikev2Page() },
            { VpnProxyPage.L2TP, new L2tpPptpPage() },
            { VpnProxyPage.Automation, new AutomationPage() },
            { VpnProxyPage.Proxy, new ProxyPage() },
            { VpnProxyPage.Routes, new RoutesPage() },
            { VpnProxyPage.SplitTunneling, new SplitTunnelingPage() },
        };
    }
}
