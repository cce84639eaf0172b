using beltetro.ellaLin.Core.Data;
using beltetro.ellaLin.Core.Data.Entities;
using beltetro.ellaLin.Core.Data.Repositories;
using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Tests.CoreVpn;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace beltetro.ellaLin.Tests.Core;

// Server and CountryServer touch WPF when built, so rows are written here through the context and
// the repositories do the reading, replacing and clearing.
public class RepositoriesTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "core-db-" + Guid.NewGuid().ToString("N"));
    private readonly ServiceProvider _provider;

    public RepositoriesTests()
    {
        // The same registrations as ServiceLocator.RegisterTypes, on a file of the test's own.
        var services = new ServiceCollection();
        services.AddDbContextFactory<AppDbContext>(o => o.UseSqlite("Data Source=" + Path.Combine(_folder, "data.db")), ServiceLifetime.Singleton);
        services.AddSingleton<IServersRepository, ServersRepository>();
        services.AddSingleton<IRequestedCountriesRepository, RequestedCountriesRepository>();
        _provider = services.BuildServiceProvider();
    }

    public void Dispose()
    {
        _provider.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }

    private async Task AddCountryAsync(string code, string country, params int[] serverIds)
    {
        await using var ctx = await _provider.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync();
        var entity = new CountryServerEntity { Code = code, CountryCode = country };
        foreach (var id in serverIds)
            entity.Servers.Add(new ServerEntity { ServerId = id, CountryCode = country, PublicIpsJson = "[\"192.0.2.1\"]" });
        ctx.Countries.Add(entity);
        await ctx.SaveChangesAsync();
    }

    private async Task<List<(string Code, int? ServerId, bool IsFavorite)>> ServerRowsAsync()
    {
        await using var ctx = await _provider.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync();
        return (await ctx.Servers.Include(s => s.CountryServer).OrderBy(s => s.Id).ToListAsync())
            .Select(s => (s.CountryServer!.Code, s.ServerId, s.IsFavorite)).ToList();
    }

    [Fact]
    public async Task ServersRepository_CreatesTheFile_FlagsFavouritesAcrossKeys_AndClearsOneKeyWithItsServers()
    {
        var repository = _provider.GetRequiredService<IServersRepository>();
        await repository.EnsureCreatedAsync();
        Assert.True(File.Exists(Path.Combine(_folder, "data.db")));

        await AddCountryAsync("all", "de", 1, 2);
        await AddCountryAsync("all", "nl", 3);
        await AddCountryAsync("fav", "de", 1);

        await repository.UpdateServerFavoriteAsync(1, true);
        Assert.Equal(
            [("all", 1, true), ("all", 2, false), ("all", 3, false), ("fav", 1, true)],
            await ServerRowsAsync());

        await repository.ClearForCodeAsync("all");
        Assert.Equal([("fav", 1, true)], await ServerRowsAsync());

        await repository.ReplaceForCodeAsync("fav", new List<CountryServer>());
        Assert.Empty(await ServerRowsAsync());
        Assert.Empty(await repository.GetByCodeAsync("fav"));
    }

    [Fact]
    public async Task ServersRepository_KeepsTheSavedFavourites_WhenAFreshListReplacesTheKey()
    {
        var repository = _provider.GetRequiredService<IServersRepository>();
        await repository.EnsureCreatedAsync();
        await AddCountryAsync("CODE1", "de", 1, 2);
        await repository.UpdateServerFavoriteAsync(1, true);

        // The refreshed list comes from the API, where no server is a favourite.
        var fresh = new CountryServer { Servers = [CoreVpnSetup.NewServer(1, "ovpn", new()), CoreVpnSetup.NewServer(2, "ovpn", new())] };
        await repository.ReplaceForCodeAsync("CODE1", [fresh]);

        Assert.Equal([("CODE1", 1, true), ("CODE1", 2, false)], await ServerRowsAsync());
    }

    [Fact]
    public async Task RequestedCountries_KeepEachCodeOnce_AndRemoveOnlyWhatIsAsked()
    {
        var repository = _provider.GetRequiredService<IRequestedCountriesRepository>();
        await repository.EnsureCreatedAsync();

        await repository.AddAsync("jp");
        await repository.AddAsync("br");
        await repository.AddAsync("jp");
        Assert.Equal(["jp", "br"], await repository.GetAllAsync());

        await repository.RemoveRangeAsync(["jp", "zz"]);
        Assert.Equal(["br"], await repository.GetAllAsync());

        await repository.ClearAsync();
        Assert.Empty(await repository.GetAllAsync());
    }
}
