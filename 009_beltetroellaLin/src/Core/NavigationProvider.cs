/*
 * Routes NavigateToMessage broadcasts from the default WeakReferenceMessenger to page navigation
 * on a keyed navigation service. A single lazily created instance must have Initialize called so
 * it is registered as a recipient. After that, OnNavigateTo handles each message: it looks up the
 * navigation service by the message's key, may resize the main window, may show the onboarding
 * page first, and then runs the page-specific action from a static table.
 */
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Pages;
using beltetro.ellaLin.Pages.SettingsPages;
using beltetro.ellaLin.Pages.SettingsPages.VPNSettingsPages;
using beltetro.ellaLin.Services;
using System;
using System.Collections.Generic;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Modals;

namespace beltetro.ellaLin.Core;

public class NavigationProvider
{
    /// <summary>
    /// Lazy&lt;T&gt; is thread-safe by default, so concurrent first reads share one instance.
    /// </summary>
    public static NavigationProvider Instance => LazyInstance.Value;

    private static readonly Lazy<NavigationProvider> LazyInstance =
        new(() => new NavigationProvider());

    /// <summary>
    /// Without this call no NavigateToMessage reaches OnNavigateTo. The messenger holds the
    /// recipient weakly, and the static Lazy is what keeps it alive.
    /// </summary>
    public void Initialize()
    {
        WeakReferenceMessenger.Default.Register<NavigateToMessage>(this, OnNavigateTo);
    }

    /// <summary>
    /// Maps each page value to the page type given to NavigateTo and its extra arguments. A page
    /// value missing from this table is ignored by OnNavigateTo. Sign is the only entry that passes
    /// just the parameter.
    /// </summary>
    private static readonly Dictionary<PagesEnum, Action<INavigationService, object>> NavigationActions = new()
    {
        { PagesEnum.AddDevice, (service, param) => service.NavigateTo<AuthPage>(param, false, PagesEnum.AddDevice) },
        { PagesEnum.Sign, (service, param) => service.NavigateTo<SignPage>(param) },
        { PagesEnum.VPNSettings, (service, param) => service.NavigateTo<VPNSettingsPage>(param, false, PagesEnum.VPNSettings) },
        { PagesEnum.Settings, (service, param) => service.NavigateTo<SettingsPage>(param, false, PagesEnum.Settings) },
        { PagesEnum.Status, (service, param) => service.NavigateTo<MainPage>(param, false, PagesEnum.Status) },
        { PagesEnum.ServerList, (service, param) => service.NavigateTo<ServersPage>(param, false, PagesEnum.ServerList) },
        { PagesEnum.Tariffs, (service, param) => service.NavigateTo<TariffsPage>(param, false, PagesEnum.Tariffs) },
        { PagesEnum.RestoreCodes, (service, param) => service.NavigateTo<RestoreCodesModal>(param, false, PagesEnum.RestoreCodes) },
        { PagesEnum.L2tpPptpSettings, (service, param) => service.NavigateTo<L2tpPptpPage>(param, false, PagesEnum.L2tpPptpSettings) },
        { PagesEnum.RequestConfirmationCodePage, (service, param) => service.NavigateTo<PostAuthSelectCodePage>(param, false, PagesEnum.PostAuthCodesSelect) },
    };

    private void OnNavigateTo(object recipient, NavigateToMessage message)
    {
        var context = NavigationServiceFactory.Get(message.NavigationKey);
        // An unknown navigation key ends handling silently, so no resize, onboarding or navigation
        // happens.
        if (context == null) return;

        // A value of -1 in either dimension means no resize. The resize also needs the main window
        // to be a MainWindow.
        if (message.Width != -1 && message.Height != -1
                                && Application.Current.MainWindow is MainWindow mainWindow)
        {
            mainWindow.AnimateContentSize(message.Width, message.Height);
        }
        // Onboarding is navigated first and the requested page is navigated after it, so one
        // message can cause two navigations.
        if (message.NeedOnboarding)
        {
            context.NavigateTo<HostOnboardingPage>(null);
        }

        if (NavigationActions.TryGetValue(message.Page, out var action))
        {
            action(context, message.Parameter);
        }
    }
}
