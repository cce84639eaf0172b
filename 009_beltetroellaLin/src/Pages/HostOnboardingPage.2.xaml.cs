/*
 * Host page for onboarding. It registers its content control as the navigation target and then
 * picks the first page from the saved "IsOnBoardingShown" setting. On a first run it sends a
 * message asking for that setting to be set to true and shows ScenariosPage; otherwise it shows
 * SignPage.
 */
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;
using System.Windows;
using System.Windows.Controls;

namespace beltetro.ellaLin.Pages;

public partial class HostOnboardingPage : Page
{
    public HostOnboardingPage()
    {
        InitializeComponent();

        var navigationService = Services.NavigationServiceFactory.Get();

        // Without a navigation service, the page stays empty.
        if (navigationService == null)
            return;

        navigationService.SetContentControl(OnboardingContentControl);

        bool isShown = SettingsProvider.Instance.GetSetting<bool>("IsOnBoardingShown");

        if (isShown)
        {
            navigationService.NavigateTo<SignPage>(null, false);
        }
        else
        {
            WeakReferenceMessenger.Default.Send(new ChangeSettingsMessage("IsOnBoardingShown", true));
            navigationService.NavigateTo<ScenariosPage>(null, false);
        }
    }
}
