/*
 * An EF Core context for the audit tables. It exposes sets for trails, archives, API records,
 * security records, general records and migration progress. Tables go in the auditing schema
 * unless a configuration sets another, and only two entities get explicit configuration classes.
 */
using Microsoft.EntityFrameworkCore;

using WelveLia.Domain.Core.Audit.Entities;
using WelveLia.Infrastructure.Auditing;
using WelveLia.Infrastructure.Persistence.Configuration;
using WelveLia.Infrastructure.Persistence.Configuration.Auditing;

namespace WelveLia.Infrastructure.Persistence.Context;
public sealed class AuditDbContext(DbContextOptions<AuditDbContext> options) : DbContext(options)
{
    [Obsolete("Use SecurityRecords instead.")]
    public DbSet<Trail> AuditTrails => Set<Trail>();
    public DbSet<AuditArchive> AuditArchives => Set<AuditArchive>();
    public DbSet<ApiAuditRecord> ApiAuditRecords => Set<ApiAuditRecord>();
    public DbSet<AuditSecurityRecord> SecurityRecords => Set<AuditSecurityRecord>();
    public DbSet<AuditRecord> AuditRecords => Set<AuditRecord>();

    [Obsolete("Use SecurityRecords instead.")]
    public DbSet<SecurityAuditRecord> SecurityAuditRecords => Set<SecurityAuditRecord>();
    public DbSet<AuditMigrationProgress> MigrationProgresses => Set<AuditMigrationProgress>();

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // Set before the configurations run, so any entity that names no schema of its own lands
        // in the auditing schema.
        builder.HasDefaultSchema(SchemaNames.Auditing);
        builder.ApplyConfiguration(new AuditSecurityRecordConfig());
        builder.ApplyConfiguration(new AuditMigrationProgressConfig());
    }
}
