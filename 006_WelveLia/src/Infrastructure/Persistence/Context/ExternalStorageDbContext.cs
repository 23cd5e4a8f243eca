/*
 * A separate context for binary payloads, kept in the external-storage schema. Its one entity is
 * mapped inline, with Id as key and Data non-nullable.
 */
using Microsoft.EntityFrameworkCore;

using WelveLia.Domain.ProcessModeling.Entities;
using BinaryData = WelveLia.Domain.ProcessModeling.Entities.BinaryData;
using WelveLia.Infrastructure.Persistence.Configuration;

namespace WelveLia.Infrastructure.Persistence.Context;

public class ExternalStorageDbContext : DbContext
{
    public ExternalStorageDbContext(DbContextOptions<ExternalStorageDbContext> options)
        : base(options)
    {
    }

    public DbSet<BinaryData> BinaryData { get; set; } = null!;

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        modelBuilder.HasDefaultSchema(SchemaNames.ExternalStorage);
        modelBuilder.Entity<BinaryData>(x =>
        {
            x.HasKey(p => p.Id);
            // Column order only takes effect when a migration creates the table, and places Id
            // first.
            x.Property(p => p.Id).HasColumnOrder(0);
            x.Property(p => p.Data).IsRequired();
        });
    }
}
