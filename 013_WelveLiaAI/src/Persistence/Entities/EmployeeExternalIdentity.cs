using WelveLia.AI.Models.Audit;
using WelveLia.AI.Models.Ocel;
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.Identity.Enums;

namespace WelveLia.AI.Persistence.Entities;

/// Tenant-level identity mapping — employee row id ↔ external system id. Purely informational link
/// by external id; PII material, not security-relevant.
public sealed class EmployeeExternalIdentity : IHasCreatedAt, IConcurrencyVersion
{
    /// <summary>
    /// Id is generated at construction, so it is known before the row is saved.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// Employees internal Id.
    public string EmployeeRowId { get; set; } = string.Empty;

    /// externalSystem scope value.
    public string SourceSystem { get; set; } = string.Empty;

    /// ResourceIdentifier from the localEventLog.
    public string ExternalId { get; set; } = string.Empty;

    /// <summary>
    /// New mappings start as Proposed with Confidence 1.0. The confirmed and rejected fields below
    /// stay null until set.
    /// </summary>
    public IdentityMappingStatus Status { get; set; } = IdentityMappingStatus.Proposed; // Proposed | Confirmed | Rejected

    // Receipt info.
    public float Confidence { get; set; } = 1.0f;
    public IdentityMatchMethod Method { get; set; }   // email | displayName | record (column values are the enum's lowercase names)
    /// <summary>
    /// ProposedAt uses DateTimeOffset.UtcNow while CreatedAt uses DateTime.UtcNow. These are
    /// separate clock reads and need not be equal.
    /// </summary>
    public DateTimeOffset ProposedAt { get; set; } = DateTimeOffset.UtcNow;    // proposed: when name-link analysis made the entry Proposed
    /// Additive, nullable — pre-provenance rows are unrecoverably NULL: the UI shows “—”,
    /// never a wrong attribution. Filled by AssignResource (UserResource), service paths
    /// and operator diagnostics proposals. Provenance is immutable — a changed proposer
    /// requires a new mapping.
    public Guid? ProposedByUserId { get; set; }
    public DateTimeOffset? ConfirmedAt { get; set; }
    public Guid? ConfirmedByUserId { get; set; }
    public DateTimeOffset? RejectedAt { get; set; }
    public Guid? RejectedByUserId { get; set; }
    public string? RejectReason { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public long ConcurrencyVersion { get; set; }

    // Optional directory fields (renaming needs DisplayName; not required at creation time).
    public string? DisplayName { get; set; }
    public string? Email { get; set; }
    public string? AvatarUrl { get; set; }
}
