/*
 * Implements the server store on Entity Framework Core. Each call creates its own short-lived
 * context from the factory, so no tracked state carries over between methods. Reads, replacements
 * and clears act on all country rows under one Code value. Favourite updates act on server rows by
 * server id, whatever their code. The code-based methods do nothing, or return an empty list, when
 * the code is null or empty.
 */
using Microsoft.EntityFrameworkCore;

using beltetro.ellaLin.Models.Server;
using beltetro.ellaLin.Core.Data.Entities;
using beltetro.ellaLin.Core.Data.Mapping;


#pragma warning disable CA1822
namespace beltetro.ellaLin.Core.Data.Repositories;

public class ServersRepository : IServersRepository
{
    private IDbContextFactory<AppDbContext> contextFactory;

    public ServersRepository(IDbContextFactory<AppDbContext> contextFactory)
    {
        this.contextFactory = contextFactory;
    }

    public async Task<List<CountryServer>> GetByCodeAsync(string code, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(code))
        {
            return [];
        }

        await using AppDbContext ctx = await contextFactory.CreateDbContextAsync(cancellationToken);

        // AsNoTracking fits because the results are only mapped and returned. Include loads each
        // country's servers; without it the mapped countries would have empty server lists.
        List<CountryServerEntity> countries = await ctx.Countries
            .AsNoTracking()
            .Include(c => c.Servers)
            .Where(c => c.Code == code)
            .ToListAsync(cancellationToken);

        return countries.Select(ServerMapper.ToDomain).ToList();
    }

    public async Task ReplaceForCodeAsync(string code, IReadOnlyList<CountryServer> countryServers, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(code))
        {
            return;
        }

        await using AppDbContext ctx = await contextFactory.CreateDbContextAsync(cancellationToken);

        // Favourites are saved on these rows (UpdateServerFavoriteAsync) and a fresh list from the
        // API has none, so the ids flagged under the key are read first and flagged again below.
        List<int?> favoriteIds = await ctx.Servers.Where(s => s.IsFavorite && s.CountryServer!.Code == code).Select(s => s.ServerId).ToListAsync(cancellationToken);

        // This delete runs directly in the database and comes before the new rows are added, so
        // the favourite ids must already be captured above. A null or empty input leaves the code
        // with no rows at all.
        await ctx.Countries.Where(c => c.Code == code).ExecuteDeleteAsync(cancellationToken);

        if (countryServers != null && countryServers.Count > 0)
        {
            foreach (CountryServer country in countryServers)
            {
                ctx.Countries.Add(ServerMapper.ToEntity(country, code));
            }

            await ctx.SaveChangesAsync(cancellationToken);
            // This runs after SaveChangesAsync so the new server rows exist. An id that was
            // flagged before is flagged again only if it comes back in the new list. Example: ids
            // 4 and 9 were favourites and the new list holds 4 and 7, so only 4 ends up flagged.
            await ctx.Servers.Where(s => s.CountryServer!.Code == code && favoriteIds.Contains(s.ServerId)).ExecuteUpdateAsync(s => s.SetProperty(server => server.IsFavorite, true), cancellationToken);
        }
    }

    public async Task ClearForCodeAsync(string code, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(code))
        {
            return;
        }

        await using AppDbContext ctx = await contextFactory.CreateDbContextAsync(cancellationToken);

        // Matching country rows are loaded into the context so RemoveRange can mark them deleted.
        // When none match, nothing is saved.
        List<CountryServerEntity> entities = await ctx.Countries.Where(c => c.Code == code).ToListAsync(cancellationToken);
        if (entities.Count > 0)
        {
            ctx.Countries.RemoveRange(entities);
            await ctx.SaveChangesAsync(cancellationToken);
        }
    }

    public async Task UpdateServerFavoriteAsync(int serverId, bool isFavorite, CancellationToken cancellationToken = default)
    {
        await using AppDbContext ctx = await contextFactory.CreateDbContextAsync(cancellationToken);

        // Every row with this server id is changed, across all codes, since the same ServerId may
        // be stored under several codes. When no row matches, nothing is saved.
        List<ServerEntity> servers = await ctx.Servers.Where(s => s.ServerId == serverId).ToListAsync(cancellationToken);
        if (servers.Count > 0)
        {
            foreach (ServerEntity server in servers)
            {
                server.IsFavorite = isFavorite;
            }
            await ctx.SaveChangesAsync(cancellationToken);
        }
    }

    public async Task EnsureCreatedAsync(CancellationToken cancellationToken = default)
    {
        await DatabaseInitializer.InitializeAsync(contextFactory, cancellationToken);
    }
}
