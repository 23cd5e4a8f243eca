/*
 * Entity Framework mapping for migration progress rows: the migration name column is capped at 128
 * characters and indexed without a uniqueness constraint.
 */
namespace WelveLia.Infrastructure.Persistence.Configuration.Auditing;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using WelveLia.Domain.Core.Audit.Entities;

internal sealed class AuditMigrationProgressConfig : IEntityTypeConfiguration<AuditMigrationProgress>, IAuditEntityConfiguration
{
    public void Configure(EntityTypeBuilder<AuditMigrationProgress> builder)
    {
        builder.Property(p => p.MigrationName).HasMaxLength(128);
        builder.HasIndex(p => p.MigrationName);
    }
}
