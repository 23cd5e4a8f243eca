/*
 * Describes to Entity Framework Core how allocation entries are stored in the process-modeling
 * schema. Each entry is linked to its owning map, and deleting a map deletes its entries.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Entities.Allocation;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class AllocationEntryConfiguration : IEntityTypeConfiguration<AllocationEntry>
{
    public void Configure(EntityTypeBuilder<AllocationEntry> builder)
    {
        builder.ToTable("AllocationEntries", SchemaNames.ProcessModeling);

        builder.HasKey(p => p.Id);
        // The database never generates keys, so each entry must have its Id set before it is
        // saved.
        builder.Property(p => p.Id).ValueGeneratedNever().HasColumnOrder(0);

        // Saves compare this bigint version, so an update from a stale copy fails with a
        // concurrency error.
        builder.Property(e => e.ConcurrencyVersion).HasColumnName("ConcurrencyVersion")
            .HasColumnType("bigint").IsConcurrencyToken();

        // This is stored as a PostgreSQL ltree, a hierarchical label path.
        builder.Property(p => p.OrgUnitPath).HasColumnType("ltree").IsRequired();

        builder.HasOne<Map>(p => p.Map).WithMany(p => p.AllocationEntries)
            .HasForeignKey(p => p.MapId).OnDelete(DeleteBehavior.Cascade);

        // A map can hold at most one entry per org unit path.
        builder.HasIndex(p => new { p.OrgUnitPath, p.MapId }).IsUnique();
    }
}
