using WelveLia.AI.Models.Operator;

namespace WelveLia.AI.Persistence.Entities;

/// Ingestion job for localEventLog files. File data goes to IngestionEvents,
/// metadata — here.
public class IngestionJob
{
    public Guid Id { get; set; }
    public Guid? OperatorConnectionId { get; set; }
    public Guid BusinessProcessId { get; set; }
    public IngestionSource Source { get; set; }
    /// <summary>
    /// Initialized with null!, so it must be assigned before saving. ContentHash deduplication is
    /// scoped to this tag.
    /// </summary>
    public string SourceSystemTag { get; set; } = null!;
    public string ProcessName { get; set; } = "";
    public string Description { get; set; } = "";
    public string EncryptedSecret { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string? UploadedFileName { get; set; }
    /// Lower-case hex SHA-256 of the normalized CSV content; idempotency key (dedup within a tag).
    public string? ContentHash { get; set; }
    /// User who uploaded the file, attributed to the observability audit record.
    /// Nullable: CLI-path jobs have no user.
    public Guid? UploadedByUserId { get; set; }
    /// Upper-cased OCEL configuration fingerprint — derived from OcelAttributeRole
    /// assignments alongside Source=OCEL; keys the quality ledger. Null for legacy file imports.
    public string? OcelConfigFingerprint { get; set; }
    public DateTime ExpiresAt { get; set; }
    public IngestionStatus Status { get; set; }
    public int EventsReceived { get; set; }
    public int BatchesReceived { get; set; }
    public int LastBatchSeq { get; set; }
    public DateTime? CompletedAt { get; set; }

    /// Snapshot.Id after a successful mapping proposal.
    public string? MappingId { get; set; }
    public string? ActivitiesJson { get; set; }
    public string? FieldMappingJson { get; set; }
    public string? Error { get; set; }

    // Staged-ingestion progress. Stage columns
    // are nullable / defaulted: legacy rows and synchronous ingest leave them unset — no backfill.
    public IngestionStage Stage { get; set; }
    public long? BytesTotal { get; set; }
    /// <summary>
    /// BytesRead is always present, but BytesTotal may be null, so a progress fraction exists only
    /// when the total is known. For example, 50 of 200 bytes read is 25%.
    /// </summary>
    public long BytesRead { get; set; }
    public long? RowsTotalEstimate { get; set; }
    public long RowsParsed { get; set; }
    public long EventsWritten { get; set; }
    public int SkippedRows { get; set; }
    public int? CasesCount { get; set; }
    public DateTime? ProgressUpdatedAt { get; set; }
    public DateTime? StartedAt { get; set; }
    /// The spool file backing an async job (one per job; removed after the activities step).
    public string? SpoolId { get; set; }
    /// IngestionRequest records (e.g. a replaced diagnostics connection) for the retry path. Terminal rows only.
    public string? RequestJson { get; set; }
    /// Tenant's own last-writer warnings (e.g. Zendesk eventual consistency) for the UI/check comparison.
    /// Null when the server has no source-specific semantic findings for the job.
    public string? WarningsJson { get; set; }
    /// Link to the discovery analysis context for OCEL-originated process snapshots.
    public Guid? DiscoveryContextId { get; set; }

    /// <summary>
    /// Events starts as an empty collection, so a job without events yields an empty list rather
    /// than null.
    /// </summary>
    public ICollection<IngestionEvent> Events { get; set; } = [];
    public OperatorConnection? OperatorConnection { get; set; }
}
