using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Settings;
using beltetro.ellaLin.Tests.CoreVpn;
using beltetro.ellaLin.ViewModels;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Xunit;

namespace beltetro.ellaLin.Tests.ViewModels;

/// <summary>
/// The sign-in screens' view models, made as ViewModelLocator makes them (the constructor, then
/// Initialize where the locator calls it), over the Core services of CoreVpnSetup.
/// </summary>
[Collection(nameof(CoreVpnSetup))]
public class SignInTests
{
    [Fact]
    public void Auth_SignIn_IsOffered_ForAnEntry_NotForABlankOne_NorWhileSigningIn()
    {
        CoreVpnSetup.Ensure();
        var vm = new AuthViewModel();
        vm.Initialize();
        try
        {
            Assert.False(vm.SignInCommand!.CanExecute(null));
            vm.InputText = "   ";
            Assert.False(vm.SignInCommand.CanExecute(null));
            vm.InputText = "1234-5678-9012";
            Assert.True(vm.SignInCommand.CanExecute(null));
            vm.IsSigningIn = true;
            Assert.False(vm.SignInCommand.CanExecute(null));
        }
        finally { WeakReferenceMessenger.Default.UnregisterAll(vm); }
    }

    [Fact]
    public async Task RestoreCodes_MailsThePin_OnlyToAWellFormedAddress()
    {
        using var api = new ApiStub();
        CoreVpnSetup.Set("UserEmail", string.Empty);
        var vm = new RestoreCodesViewModel();
        var restore = (IAsyncRelayCommand)vm.RestoreCodesCommand;
        Assert.False(restore.CanExecute(null));

        vm.Email = "user@";
        await restore.ExecuteAsync(null);
        Assert.Equal(RecoverCodesState.Default, vm.RecoverCodesState);
        Assert.Empty(api.Requests);

        vm.Email = "user@example.com";
        await restore.ExecuteAsync(null);
        Assert.Equal(RecoverCodesState.SentPin, vm.RecoverCodesState);
        Assert.Equal(("/api/confirmation.php", "email=user@example.com"), Assert.Single(api.Requests));
        Assert.Equal("user@example.com", SettingsProvider.Instance.GetSetting<string>("UserEmail"));
    }

    [Fact]
    public async Task RestoreCodes_AWrongPin_AsksNoCodes_AndKeepsTheStage()
    {
        using var api = new ApiStub { Reply = _ => "NOTFOUND" };
        var vm = new RestoreCodesViewModel { Email = "user@example.com", RecoverCodesState = RecoverCodesState.EnterPin };

        await ((IAsyncRelayCommand)vm.CodeCompletedCommand).ExecuteAsync("123456");

        Assert.Equal(RecoverCodesState.EnterPin, vm.RecoverCodesState);
        Assert.False(vm.Checking);
        Assert.StartsWith("/api/new_key.php", Assert.Single(api.Requests).Path);
    }

    [Fact]
    public void PostAuthSelectCode_ListsEachCodeOnce_WhenItsPageIsShownAgain()
    {
        CoreVpnSetup.Ensure();
        var codes = ServiceLocator.AuthService.AvailableCodes;
        var saved = codes.ToList();
        codes.Clear();
        codes.AddRange([new ActivationCode { Code = "111" }, new ActivationCode { Code = "222" }, new ActivationCode { Code = "333" }]);
        var vm = new PostAuthSelectCodeViewModel();
        vm.Initialize();
        try
        {
            WeakReferenceMessenger.Default.Send(new NavigatedMessage(PagesEnum.PostAuthCodesSelect, null));
            WeakReferenceMessenger.Default.Send(new NavigatedMessage(PagesEnum.PostAuthCodesSelect, null));
            Assert.Equal(["111", "222", "333"], vm.Codes.Select(c => c.Code));
        }
        finally
        {
            WeakReferenceMessenger.Default.UnregisterAll(vm);
            codes.Clear();
            codes.AddRange(saved);
        }
    }

    [Fact]
    public void NewUser_OffersThePlans_OfOneSixAndTwelveMonths_AndNoOthers()
    {
        CoreVpnSetup.Ensure();
        var tariffs = ServiceLocator.TariffService.TariffsSource;
        tariffs.Clear();
        tariffs.AddRange([new TariffModel { Days = 30 }, new TariffModel { Days = 365 }]);
        var vm = new NewUserViewModel();
        vm.Initialize();
        try
        {
            WeakReferenceMessenger.Default.Send(new NavigatedMessage(PagesEnum.NewUserPage, null));
            Assert.False(vm.IsAvailable);

            tariffs.AddRange([new TariffModel { Days = 31 }, new TariffModel { Days = 183 }, new TariffModel { Days = 366 }]);
            WeakReferenceMessenger.Default.Send(new NavigatedMessage(PagesEnum.NewUserPage, null));
            Assert.True(vm.IsAvailable);
            Assert.Equal([31, 183, 366], new[] { vm.OneMonthTariff!.Days, vm.SixMonthsTariff!.Days, vm.TwelveMonthsTariff!.Days });
            Assert.Equal(TariffType.TwelveMonths, vm.SelectedTariffType);
            vm.SelectTariffCommand.Execute(TariffType.SixMonths);
            Assert.Equal(TariffType.SixMonths, vm.SelectedTariffType);
        }
        finally
        {
            WeakReferenceMessenger.Default.UnregisterAll(vm);
            tariffs.Clear();
        }
    }
}
