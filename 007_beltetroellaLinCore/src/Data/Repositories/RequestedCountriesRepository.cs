using Microsoft.EntityFrameworkCore;

using beltetro.ellaLin.Core.Data.Entities;

namespace beltetro.ellaLin.Core.Data.Repositories;

/// <summary>
/// Keeps the request keys that have been asked for; each call opens and disposes its own context.
/// </summary>
public class RequestedCountriesRepository : IRequestedCountriesRepository
{
    private readonly IDbContextFactory<AppDbContext> contextFactory;

    public RequestedCountriesRepository(IDbContextFactory<AppDbContext> contextFactory)
    {
        this.contextFactory = contextFactory;
    }

    public async Task<List<string>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await using AppDbContext ctx = await contextFactory.CreateDbContextAsync(cancellationToken);
        return await ctx.RequestedCountries.AsNoTracking().OrderBy(c => c.Id).Select(c => c.Code).ToListAsync(cancellationToken);
    }

    public async Task AddAsync(string code, CancellationToken cancellationToken = default)
    {
        await using AppDbContext ctx = await contextFactory.CreateDbContextAsync(cancellationToken);

        // The key is unique, so one that is already stored is left as it is.
        if (await ctx.RequestedCountries.AnyAsync(c => c.Code == code, cancellationToken))
        {
            return;
        }

        ctx.RequestedCountries.Add(new RequestedCountryEntity { Code = code });
        await ctx.SaveChangesAsync(cancellationToken);
    }

    public async Task RemoveRangeAsync(IEnumerable<string> codes, CancellationToken cancellationToken = default)
    {
        List<string> list = codes.ToList();
        await using AppDbContext ctx = await contextFactory.CreateDbContextAsync(cancellationToken);
        await ctx.RequestedCountries.Where(c => list.Contains(c.Code)).ExecuteDeleteAsync(cancellationToken);
    }

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await using AppDbContext ctx = await contextFactory.CreateDbContextAsync(cancellationToken);
        await ctx.RequestedCountries.ExecuteDeleteAsync(cancellationToken);
    }

    public async Task EnsureCreatedAsync(CancellationToken cancellationToken = default)
    {
        await DatabaseInitializer.InitializeAsync(contextFactory, cancellationToken);
    }
}
