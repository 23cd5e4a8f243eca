/*
 * Maps BI exports, with at most one export per business process, a database-generated unique
 * number, enums stored as integers, and a version column used for optimistic concurrency.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Persistence.Configuration;

public sealed class BiExportConfiguration : IEntityTypeConfiguration<BiExport>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<BiExport> builder)
    {
        builder.ToTable("BiExports");
        builder.HasKey(export => export.Id);
        // Together with the one-to-one relationship below, this unique index allows one export per
        // process. Deleting the process deletes its export.
        builder.HasIndex(export => export.BusinessProcessId).IsUnique();
        builder.HasOne<BusinessProcess>()
            .WithOne()
            .HasForeignKey<BiExport>(export => export.BusinessProcessId)
            .OnDelete(DeleteBehavior.Cascade);

        // The identity is BY DEFAULT, so PostgreSQL generates the number unless an explicit value
        // is supplied.
        builder.Property(export => export.Number).UseIdentityByDefaultColumn();
        builder.HasIndex(export => export.Number).IsUnique();
        // Enums are stored as their integer values, so reordering enum members would change the
        // meaning of rows already stored.
        builder.Property(export => export.Status).HasConversion<int>();
        builder.Property(export => export.ErrorCode).HasConversion<int>();
        builder.Property(export => export.PublishedSourceFingerprint).HasMaxLength(64);
        builder.Property(export => export.AttributeOrderJson).IsRequired().HasColumnType("jsonb");
        // EF puts the original value in the WHERE clause of updates and deletes. If another writer
        // changed the row, no row matches and DbUpdateConcurrencyException is thrown.
        builder.Property(export => export.ConcurrencyVersion)
            .HasColumnName("ConcurrencyVersion")
            .HasColumnType("bigint")
            .IsConcurrencyToken();
    }
}
