using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Messages;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Settings;
using beltetro.ellaLin.Tests.CoreVpn;
using beltetro.ellaLin.ViewModels;
using beltetro.ellaLin.ViewModels.Modals;
using beltetro.ellaLin.ViewModels.SettingsPage;
using beltetro.ellaLin.ViewModels.SettingsPage.VpnProxySettings;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Xunit;

namespace beltetro.ellaLin.Tests.ViewModels;

[Collection(nameof(CoreVpnSetup))]
public class SettingsAndFavoritesTests
{
    [Fact]
    public async Task L2tpPptp_NewPassword_IsSentForTheCode_AndStored_OnlyFromItsOwnPage()
    {
        using var api = new ApiStub();
        var vm = new L2TpPptpViewModel();
        var change = (IAsyncRelayCommand)vm.ChangePasswordCommand;
        try
        {
            WeakReferenceMessenger.Default.Send(new PasswordChangedMessage("elsewhere", PagesEnum.ProxyPage));
            await change.ExecuteAsync(null);
            Assert.Empty(api.Requests);

            WeakReferenceMessenger.Default.Send(new PasswordChangedMessage("n3w-pass", PagesEnum.L2tpPptpPage));
            await change.ExecuteAsync(null);

            var (path, body) = Assert.Single(api.Requests);
            Assert.Equal("/api/setpass.php", path);
            Assert.Contains("code=CODE1", body);
            Assert.Contains("pass=n3w-pass", body);
            Assert.Equal("n3w-pass", SettingsProvider.Instance.GetSetting<string>("L2TpPptpPassword"));
            Assert.False(vm.Working);
        }
        finally { WeakReferenceMessenger.Default.UnregisterAll(vm); }
    }

    [Fact]
    public void Language_PageIsBuilt_WhenNoLanguageIsSaved()
    {
        CoreVpnSetup.Ensure();
        CoreVpnSetup.Set("CurrentLanguage", null!);
        try
        {
            var vm = new LanguageViewModel();
            WeakReferenceMessenger.Default.UnregisterAll(vm);
            Assert.Equal(string.Empty, vm.CurrentLanguage);
        }
        finally { CoreVpnSetup.Set("CurrentLanguage", "en"); }
    }

    [Fact]
    public void Tariffs_AreListed_TheFirstTimeTheirPageOpens()
    {
        CoreVpnSetup.Ensure();
        var source = ServiceLocator.TariffService.TariffsSource;
        source.AddRange([new TariffModel { Days = 31 }, new TariffModel { Days = 366 }]);
        var vm = new TariffsViewModel();
        vm.Initialize();
        try
        {
            // What the settings sidebar and NavigationProvider send when the page opens.
            WeakReferenceMessenger.Default.Send(new NavigatedMessage(PagesEnum.Tariffs, null));
            Assert.Equal([31, 366], vm.Tariffs.Select(t => t.Days));
            Assert.True(vm.IsTariffsVisible);
        }
        finally
        {
            WeakReferenceMessenger.Default.UnregisterAll(vm);
            source.Clear();
        }
    }

    [Fact]
    public void Favorites_ToggleByServerKey_AndFollowTheLoadedList()
    {
        CoreVpnSetup.Ensure();
        // The loaded list is applied on the UI thread; this test's thread plays that part.
        ProviderLocator.SynchronizationContextProvider.Initialize();
        var vm = new FavoriteViewModel();
        vm.Initialize();
        try
        {
            var server = CoreVpnSetup.NewServer(7, "ovpn", new());
            vm.ToggleStateCommand.Execute(server);
            Assert.True(server.IsFavorite);
            Assert.Same(server, Assert.Single(vm.FavoriteServers));
            Assert.True(vm.IsServersVisible);

            // Another instance of the same server counts as the one already listed.
            var copy = CoreVpnSetup.NewServer(7, "ovpn", new());
            copy.IsFavorite = true;
            vm.ToggleStateCommand.Execute(copy);
            Assert.Empty(vm.FavoriteServers);
            Assert.False(vm.IsServersVisible);

            var loaded = CoreVpnSetup.NewServer(8, "ovpn", new());
            loaded.IsFavorite = true;
            var country = new CountryServer { Servers = [loaded, CoreVpnSetup.NewServer(9, "ovpn", new())] };
            WeakReferenceMessenger.Default.Send(new ServersLoadedMessage(true, [country], [country], true));
            Assert.Same(loaded, Assert.Single(vm.FavoriteServers));
            Assert.Same(country, loaded.CountryServer);
        }
        finally { WeakReferenceMessenger.Default.UnregisterAll(vm); }
    }

    [Fact]
    public void AutoConnectList_Search_KeepsOnlyGroupsWithTheSavedProtocol()
    {
        CoreVpnSetup.Ensure();
        var protocol = ((VpnProtocol)SettingsProvider.Instance.GetSetting<byte>("Protocol", (byte)0)).ToString();
        var offered = new CountryServer { CountryNameEn = "Germany", Servers = [CoreVpnSetup.NewServer(1, protocol, new())] };
        var other = new CountryServer { CountryNameEn = "Austria", Servers = [CoreVpnSetup.NewServer(2, protocol + "-other", new())] };
        var source = ServiceLocator.ServersService.ServersSource;
        source.AddRange([offered, other]);
        try
        {
            var vm = new AutomationServersContentViewModel();
            Assert.Same(offered, Assert.Single(vm.AllServers));

            vm.SearchText = "a";
            Assert.Same(offered, Assert.Single(vm.AllServers));
        }
        finally { source.Clear(); }
    }
}
