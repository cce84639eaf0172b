using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Core.Services;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Tests.CoreVpn;
using Xunit;

namespace beltetro.ellaLin.Tests.Core;

/// <summary>
/// Server's and CountryServer's constructors use WPF, and so does the contract of the list's JSON,
/// so the list request is checked and its parse is not; servers for the status refresh skip their
/// constructors. TariffService.RefreshTariffsAsync reads a WPF resource first: the tariffs come in
/// here through UpdateTariffsLocalizationAsync.
/// </summary>
[Collection(nameof(CoreVpnSetup))]
public class ServersAndTariffsTests
{
    public ServersAndTariffsTests() => CoreVpnSetup.Ensure();

    [Fact]
    public async Task The_server_list_is_asked_for_the_selected_code()
    {
        using var api = new LocalApi(_ => (200, """{"vpncp":"127.0.0.1:9","routes":[],"items":{"1":{"id":1,"country_code":"de","name_en":"Germany, Berlin"}}}"""));

        await ServiceLocator.ServersService.RefreshServersAsync(CancellationToken.None);

        Assert.Equal("GET /api/serverlist.php?out=js&code=CODE1&tls-crypt=1&tls-crypt-v2=1&obf-udp&signal&awg&xray&obf-wss&v2", api.Requests.First());
    }

    [Fact]
    public async Task Server_statuses_are_parsed_onto_the_listed_servers()
    {
        using var api = new LocalApi(_ => (200, "7;down\r\n8;ok\nx;y\n9"));
        var servers = ServiceLocator.ServersService;
        var (down, up) = (CoreVpnSetup.NewServer(7, "openvpn", new Service()), CoreVpnSetup.NewServer(8, "openvpn", new Service()));
        (down.State, up.State) = ("ok", "full");
        var country = (CountryServer)RuntimeHelpers.GetUninitializedObject(typeof(CountryServer));
        country.Servers = [down, up];
        servers.ServersSource.Add(country);
        try
        {
            await servers.RefreshServerStatusesAsync();

            Assert.Equal(["GET /api/server_status.php"], api.Requests);
            Assert.Equal(("down", "ok"), (down.State, up.State));
        }
        finally
        {
            servers.ServersSource.Clear();
        }
    }

    [Fact]
    public async Task Tariffs_fill_the_empty_titles_of_matching_plans_and_a_failed_answer_changes_nothing()
    {
        (int, string) answer = (500, "down");
        using var api = new LocalApi(_ => answer);
        var (month, year, week) = (new TariffModel { Days = 30 }, new TariffModel { Days = 365, TitleEn = "Kept" }, new TariffModel { Days = 7 });
        var plans = new ObservableCollection<TariffModel> { month, year, week };

        await ServiceLocator.TariffService.UpdateTariffsLocalizationAsync(plans);
        Assert.Equal("", month.TitleEn);

        answer = (200, """
            {"vpn":[{"days":30,"title":"Month","desc":{"text":"-10%"},"price":{"RUB":1,"USD":2,"EUR":3}}],
             "vpn_ext":[{"days":365,"title":"Year","desc":{"text":"-30%"},"price":{"RUB":1,"USD":2,"EUR":3}}]}
            """);
        await ServiceLocator.TariffService.UpdateTariffsLocalizationAsync(plans);

        Assert.Equal(["GET /api/tariffs.php?out=js&lang=en", "GET /api/tariffs.php?out=js&lang=en"], api.Requests);
        Assert.Equal([("Month", "-10%"), ("Kept", "-30%"), ("", "")], plans.Select(p => (p.TitleEn, p.SaveEn)));
    }

    [Fact]
    public async Task A_refresh_whose_token_is_cancelled_before_it_starts_does_not_stay_refreshing()
    {
        using var api = new LocalApi(_ => (500, "down"));
        var provider = new ServersProvider();

        provider.RefreshServers(new CancellationToken(true));
        for (var i = 0; i < 100 && provider.IsRefreshing; i++)
            await Task.Delay(50);

        Assert.False(provider.IsRefreshing);
    }
}
