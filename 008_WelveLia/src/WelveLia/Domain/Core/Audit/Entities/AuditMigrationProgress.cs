using WelveLia.Domain.Core.Audit.Enums;

namespace WelveLia.Domain.Core.Audit.Entities;

/// <summary>
/// Progress of one audit-data migration, so a stopped run resumes where it was.
/// </summary>
public class AuditMigrationProgress
{
    public int Id { get; set; }
    public string MigrationName { get; set; }
    public DateTime CreatedAt { get; set; }
    public MigrationStatus Status { get; set; }
    public int MigratedCount { get; set; }
}
