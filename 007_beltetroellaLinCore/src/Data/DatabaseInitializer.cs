using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace beltetro.ellaLin.Core.Data;

/// <summary>
/// Creates the database file and its tables when they are not there yet.
/// </summary>
internal static class DatabaseInitializer
{
    public static async Task InitializeAsync(IDbContextFactory<AppDbContext> contextFactory, CancellationToken cancellationToken = default)
    {
        await using AppDbContext ctx = await contextFactory.CreateDbContextAsync(cancellationToken);

        // SQLite creates the file but not the folder it lives in.
        string? folder = Path.GetDirectoryName(new SqliteConnectionStringBuilder(ctx.Database.GetConnectionString()).DataSource);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        await ctx.Database.EnsureCreatedAsync(cancellationToken);
    }
}
