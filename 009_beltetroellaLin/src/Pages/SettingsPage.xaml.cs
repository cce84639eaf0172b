using System.Windows.Controls;
using System.Windows.Media;
using beltetro.ellaLin.Controls;
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Infrastructure.Providers;
using beltetro.ellaLin.Infrastructure;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Pages.SettingsPages;
using beltetro.ellaLin.Services;
using beltetro.ellaLin.ViewModels;
using beltetro.ellaLin.ViewModels.SettingsPage;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Input;

namespace beltetro.ellaLin.Pages;

public partial class SettingsPage : UserControl
{
    private MainWindow _mainWindow;

    public SettingsPage()
    {
        InitializeComponent();

        // Subscription is the first page shown. It is set before the navigation service receives
        // PageContentControl.
        PageContentControl.Content = new SubscriptionPage();

        var vm = OldViewModelLocator.SettingsViewModel;

        // Registered under MainPages so other code can get this navigation service through
        // NavigationServiceFactory.
        NavigationServiceFactory.Register(NavigationKeys.MainPages, vm.NavigationService);
        vm.NavigationService.SetContentControl(PageContentControl);
        vm.SettingsPage = this;
        vm.ModalService = AppServiceProvider.Provider.GetRequiredService<IModalService>();

        // WeakReferenceMessenger holds this page weakly, so the registration alone does not keep
        // the page alive.
        WeakReferenceMessenger.Default.Register<SignedOutMessage>(this, OnSignedOut);

        // Roving focus for the sidebar nav list (WCAG SC 2.1.1, modern nav-group pattern).
        // Escape moves sidebar focus back to the selected nav item.
        AddHandler(Keyboard.GotKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler(OnSidebarGotKeyboardFocus),
            handledEventsToo: true);
    }

    /// <summary>
    /// When focus lands on a sidebar nav button from outside (Escape from content, arrow
    /// traversal, etc.) and that button is not the currently-selected one, redirect focus
    /// to the selected button. Caret navigation between sidebar buttons (Up/Down) still
    /// works because both endpoints are in the sidebar.
    /// </summary>
    private void OnSidebarGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (e.NewFocus is not SettingsSidebarButton newButton) return;

        // Buttons inside the content pane are ignored; only sidebar buttons take part in roving
        // focus.
        if (IsWithinContent(newButton)) return;

        // Only intervene for keyboard-driven focus. Mouse clicks legitimately land focus on the
        // button that was just selected.
        if (InputManager.Current.MostRecentInputDevice is not KeyboardDevice) return;

        if (newButton.IsSelected) return;

        // Only intervene when the stale button was reached FROM the content pane.
        // Caret traversal between sidebar buttons (OldFocus also in sidebar) is a
        // legitimate move — we must not bounce focus back to the selected button,
        // otherwise Up/Down would snap the caret back from Subscription → Custom.
        if (!IsWithinContent(e.OldFocus)) return;

        // Defer one Dispatcher cycle so any layout nav settled, then focus the currently-selected sidebar button.
        var activeButton = FindActiveSidebarButton(this);
        // Null when no sidebar button is selected; focus then stays where it landed.
        if (activeButton is not null && !ReferenceEquals(activeButton, newButton))
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
            {
                activeButton.Focus();
                Keyboard.Focus(activeButton);
            });
        }
    }

    /// <summary>
    /// True when the element is PageContentControl or one of its visual descendants; a null element
    /// gives false.
    /// </summary>
    private bool IsWithinContent(IInputElement? element)
    {
        DependencyObject? node = element as DependencyObject;
        while (node is not null)
        {
            if (ReferenceEquals(node, PageContentControl)) return true;
            node = VisualTreeHelper.GetParent(node);
        }
        return false;
    }

    /// <summary>
    /// Depth-first over the whole page and returns the first selected button found, or null if none
    /// is selected.
    /// </summary>
    private static SettingsSidebarButton? FindActiveSidebarButton(DependencyObject root)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is SettingsSidebarButton btn && btn.IsSelected)
                return btn;
            var found = FindActiveSidebarButton(child);
            if (found is not null) return found;
        }

        return null;
    }

    /// <summary>
    /// Exits early if no Auth navigation service is registered. Otherwise it resizes the window to
    /// 900×736, closes any modal, then navigates to onboarding and finally to SignPage.
    /// </summary>
    private void OnSignedOut(object recipient, SignedOutMessage message)
    {
        var authNavigation = NavigationServiceFactory.Get(NavigationKeys.Auth);
        if (authNavigation is null) return;
        if (Application.Current.MainWindow is MainWindow mainWindow)
            mainWindow.AnimateContentSize(900, 736);
        var modalService = AppServiceProvider.Provider.GetRequiredService<IModalService>();
        modalService.Close(); // close modal service
        authNavigation.NavigateTo<HostOnboardingPage>(null, false); // open new navigation back to first start page
        authNavigation.NavigateTo<SignPage>(null, false);
    }
}
