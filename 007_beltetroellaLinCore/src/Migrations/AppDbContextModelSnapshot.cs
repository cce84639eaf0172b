/*
 * Records the entity model that migrations are compared against, using INTEGER and TEXT column
 * types. There are three tables: Countries, RequestedCountries and Servers. Each Server row
 * belongs to one Country row through a required, cascading foreign key.
 */
using beltetro.ellaLin.Core.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;


#nullable disable

namespace beltetro.ellaLin.Core.Migrations
{
[DbContext(typeof(AppDbContext))]
internal class AppDbContextModelSnapshot : ModelSnapshot
{
protected override void BuildModel(ModelBuilder modelBuilder)
{
#pragma warning disable 612, 618
modelBuilder
.HasAnnotation("ProductVersion", "10.0.7");

modelBuilder.Entity("beltetro.ellaLin.Core.Data.Entities.CountryServerEntity", b =>
{
b.Property<int>("Id")
.ValueGeneratedOnAdd()
.HasColumnType("INTEGER");

b.Property<string>("Code")
.IsRequired()
.HasColumnType("TEXT");

b.Property<string>("CountryCode")
.HasColumnType("TEXT");

b.Property<string>("CountryNameEn")
.HasColumnType("TEXT");

b.Property<string>("CountryNameRu")
.HasColumnType("TEXT");

b.Property<bool>("IsFavorite")
.HasColumnType("INTEGER");

b.HasKey("Id");

// The Code index on Countries allows duplicates, unlike the unique Code index on
// RequestedCountries.
b.HasIndex("Code");

b.ToTable("Countries", (string)null);
});

modelBuilder.Entity("beltetro.ellaLin.Core.Data.Entities.RequestedCountryEntity", b =>
{
b.Property<int>("Id")
.ValueGeneratedOnAdd()
.HasColumnType("INTEGER");

b.Property<string>("Code")
.IsRequired()
.HasColumnType("TEXT");

b.HasKey("Id");

b.HasIndex("Code")
.IsUnique();

b.ToTable("RequestedCountries", (string)null);
});

modelBuilder.Entity("beltetro.ellaLin.Core.Data.Entities.ServerEntity", b =>
{
b.Property<int>("Id")
.ValueGeneratedOnAdd()
.HasColumnType("INTEGER");

b.Property<string>("CountryCode")
.HasColumnType("TEXT");

// This non-nullable key backs the required relation configured below.
b.Property<int>("CountryServerId")
.HasColumnType("INTEGER");

b.Property<bool>("IsFavorite")
.HasColumnType("INTEGER");

b.Property<string>("LanIp")
.HasColumnType("TEXT");

b.Property<string>("NameEn")
.HasColumnType("TEXT");

b.Property<string>("NameRu")
.HasColumnType("TEXT");

b.Property<string>("PublicIpsJson")
.HasColumnType("TEXT");

b.Property<string>("RandomPriority")
.HasColumnType("TEXT");

// ServerId is nullable and indexed but takes part in no relation in this model.
b.Property<int?>("ServerId")
.HasColumnType("INTEGER");

b.Property<string>("ServicesJson")
.HasColumnType("TEXT");

b.Property<int?>("Signal")
.HasColumnType("INTEGER");

b.Property<string>("State")
.HasColumnType("TEXT");

b.HasKey("Id");

b.HasIndex("CountryServerId");

b.HasIndex("ServerId");

b.ToTable("Servers", (string)null);
});

// Deleting a Countries row also deletes its Servers rows.
modelBuilder.Entity("beltetro.ellaLin.Core.Data.Entities.ServerEntity", b =>
{
b.HasOne("beltetro.ellaLin.Core.Data.Entities.CountryServerEntity", "CountryServer")
.WithMany("Servers")
.HasForeignKey("CountryServerId")
.OnDelete(DeleteBehavior.Cascade)
.IsRequired();

b.Navigation("CountryServer");
});

modelBuilder.Entity("beltetro.ellaLin.Core.Data.Entities.CountryServerEntity", b =>
{
b.Navigation("Servers");
});
#pragma warning restore 612, 618
}
}
}
