using Microsoft.EntityFrameworkCore;

using beltetro.ellaLin.Core.Data.Entities;

namespace beltetro.ellaLin.Core.Data;

/// <summary>
/// The local cache database; its tables, keys and indexes are those of
/// Migrations/AppDbContextModelSnapshot.cs.
/// </summary>
public class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
    {
    }

    public DbSet<CountryServerEntity> Countries => Set<CountryServerEntity>();
    public DbSet<ServerEntity> Servers => Set<ServerEntity>();
    public DbSet<RequestedCountryEntity> RequestedCountries => Set<RequestedCountryEntity>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CountryServerEntity>(b =>
        {
            b.ToTable("Countries");
            b.HasIndex(c => c.Code);
            b.HasMany(c => c.Servers)
                .WithOne(s => s.CountryServer)
                .HasForeignKey(s => s.CountryServerId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ServerEntity>(b =>
        {
            b.ToTable("Servers");
            b.HasIndex(s => s.ServerId);
        });

        modelBuilder.Entity<RequestedCountryEntity>(b =>
        {
            b.ToTable("RequestedCountries");
            b.HasIndex(c => c.Code).IsUnique();
        });
    }
}
