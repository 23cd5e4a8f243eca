using WelveLia.Domain.Common.Interfaces;

namespace WelveLia.AI.Persistence.Entities;

/// Tenant export task (POST /api/bi/exports), one per tenant. One export per process at a time.
public sealed class BiExport : IConcurrencyVersion
{
    /// Export id.
    public Guid Id { get; set; } = Guid.NewGuid();

    public Guid BusinessProcessId { get; set; }

    /// Tenant-local export number (BusinessProcess.NextBiExportNumber after allocation).
    public long Number { get; set; }

    public BiExportStatus Status { get; set; }
    /// <summary>
    /// ErrorCode is nullable, and null means no error code was recorded for this export.
    /// </summary>
    public BiExportError? ErrorCode { get; set; }

    /// Who requested the export. Nullable for non-UI triggers (agent, migration, retry scheduler).
    public Guid? RequestedByUserId { get; set; }

    /// Attribute order of the manifest (ProcessEvent.Properties). Empty list
    /// when log attributes are inconsistent (error E_ATTRIBUTE_INCONSISTENT).
    public string AttributeOrderJson { get; set; } = "[]";

    /// <summary>
    /// Only QueuedAt is required. StartedAt and CompletedAt are nullable, so a queued export can be
    /// stored before it starts.
    /// </summary>
    public DateTime QueuedAt { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }

    /// When the export was published into the live schema (Succeeded or Retrying with existing slot).
    public DateTime? PublishedAt { get; set; }

    /// SourceFingerprint of the published export. Compared against the log's current fingerprint by
    /// GET /api/bi/schema (Sync.SourceChanged).
    public string? PublishedSourceFingerprint { get; set; }

    /// SchemaVersion of the published export. Compared against BusinessProcess.BiSchema.CurrentVersion
    /// by GET /api/bi/schema (Sync.SchemaRebuilt).
    public int? PublishedSchemaVersion { get; set; }

    /// Per-table row counts (Manifest.tables[].rowsCount sum); for metrics.
    public long? RowsCount { get; set; }
    /// <summary>
    /// DurationMs is nullable like RowsCount, and null means no duration was recorded.
    /// </summary>
    public long? DurationMs { get; set; }

    /// <summary>
    /// Required by IConcurrencyVersion. Keep it while the entity implements that interface.
    /// </summary>
    public long ConcurrencyVersion { get; set; }
}
