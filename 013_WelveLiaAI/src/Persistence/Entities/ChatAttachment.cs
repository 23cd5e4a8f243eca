using WelveLia.AI.Models.Audit;
using WelveLia.Domain.Common.Interfaces;
using IAuditableEntity = WelveLia.AI.Models.Audit.IAuditableEntity;

namespace WelveLia.AI.Persistence.Entities;

public sealed class ChatAttachment : IAuditableEntity, IOwnedByUser, IUpdatedByUser, IConcurrencyVersion
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SessionId { get; set; }
    public Guid OwnerUserId { get; set; }
    public Guid? UpdatedByUserId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string StoragePath { get; set; } = string.Empty;  // "{tenantId}/{sessionId}/{attachmentId}.bin"
    /// Recognized attachment kind: one of ChatAttachmentKind (event-log / processlog-csv / xes / ocel-jsonocel / unknown).
    public string SniffedKind { get; set; } = "unknown";
    public string? SniffedColumnsJson { get; set; }        // for CSV/XES: ["caseid","timestamp",...]
    public int RowCountEstimate { get; set; } = -1;        // -1 = unknown
    public string? PreviewJson { get; set; }            // for JSONOCEL only: { eventTypes, objectTypes, counts }
    /// <summary>
    /// CreatedAt and UpdatedAt are set to UtcNow at construction. ExpiresAt has no default and
    /// stays default(DateTime) unless assigned.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public DateTime ExpiresAt { get; set; }                // CreatedAt + 7 days
    public Guid? ConsumedByJobId { get; set; }
    /// <summary>
    /// A null ConsumedByJobId means no ingestion job has consumed this attachment.
    /// </summary>
    public IngestionJob? ConsumedByJob { get; set; }
    /// Current attachment processing state: one of ChatAttachmentStatus (pending = uploaded to an empty session/upload extracting,
    /// ready = content recognized, failed = extraction fell back to a text stub).
    public ChatAttachmentStatus Status { get; set; }
    /// <summary>
    /// Required by IConcurrencyVersion.
    /// </summary>
    public long ConcurrencyVersion { get; set; }
}
