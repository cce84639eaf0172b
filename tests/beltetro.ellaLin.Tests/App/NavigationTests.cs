using System.Reflection;
using beltetro.ellaLin.Core;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Tests.CoreVpn;
using beltetro.ellaLin.ViewModels;
using CommunityToolkit.Mvvm.Messaging;

namespace beltetro.ellaLin.Tests.App;

/// <summary>
/// Page names as the code sends them: NavigationProvider's routes for the requests, and the sign-in
/// view model for the names its page is opened with.
/// </summary>
[Collection(nameof(CoreVpnSetup))]
public class NavigationTests
{
    [Fact]
    public void Every_page_request_the_code_sends_has_a_route()
    {
        var routes = (System.Collections.IDictionary)typeof(NavigationProvider)
            .GetField("NavigationActions", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

        PagesEnum[] sent =
        [
            PagesEnum.AuthorizationPage, PagesEnum.SignInPage, PagesEnum.MainPage, PagesEnum.SettingsPage,
            PagesEnum.RequestConfirmationCodePage, PagesEnum.RegisterBackPage, PagesEnum.RestorePage,
            PagesEnum.MainWindowPage, PagesEnum.LoginPage, PagesEnum.Tariffs, PagesEnum.Settings,
            PagesEnum.SettingsSecurity, PagesEnum.SettingsSecurityAdvanced,
        ];
        Assert.All(sent, page => Assert.True(routes.Contains(page), page.ToString()));
    }

    [Fact]
    public void Auth_form_resets_when_the_sign_page_opens_it_and_the_busy_flag_clears_on_the_connect_route()
    {
        CoreVpnSetup.Ensure();
        var vm = new AuthViewModel();
        vm.Initialize();
        try
        {
            vm.InputText = "1234";
            vm.StatusMessage = "wrong code";
            WeakReferenceMessenger.Default.Send(new NavigatedMessage(PagesEnum.AuthPage, null));
            Assert.Equal((string.Empty, string.Empty), (vm.InputText, vm.StatusMessage));

            vm.IsSigningIn = true;
            WeakReferenceMessenger.Default.Send(new NavigatedMessage(PagesEnum.AddDevice, null));
            Assert.False(vm.IsSigningIn);
        }
        finally { WeakReferenceMessenger.Default.UnregisterAll(vm); }
    }
}
