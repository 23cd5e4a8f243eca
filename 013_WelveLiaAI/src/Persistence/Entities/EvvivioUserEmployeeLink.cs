using WelveLia.AI.Models.Audit;
using WelveLia.AI.Models.Ocel;
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.Identity.Enums;

namespace WelveLia.AI.Persistence.Entities;

/// Tenant-level link — user ↔ internal employee identifier. UserId/EmployeeRowId are opaque;
/// the table is purely informational grouping, not security-relevant (no tenant filters).
public sealed class EvvivioUserEmployeeLink : IHasCreatedAt, IConcurrencyVersion
{
    /// <summary>
    /// Id is generated at construction, so it is known before the row is saved.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }              // external web user id, stored as uuid
    public string EmployeeRowId { get; set; } = string.Empty;
    public IdentityLinkSource Source { get; set; }
    /// Hash of the match evidence (IdentityEvidenceHasher); null for rows predating the column.
    public string? EvidenceHash { get; set; }

    /// Proposed | Confirmed | Rejected.
    public IdentityMappingStatus Status { get; set; } = IdentityMappingStatus.Proposed;
    /// <summary>
    /// Status defaults to Proposed and Confidence to 1.0, so a link created without scoring is a
    /// fully confident proposal.
    /// </summary>
    public float Confidence { get; set; } = 1.0f;
    public IdentityMatchMethod Method { get; set; }   // email | displayName | record (column values are the enum's lowercase names)

    /// Provenance. Nullable: rows predating the columns (v1_37) legitimately have no
    /// attribution. ProposedAt is non-nullable — DEFAULT now() at v1_37, so every row has it.
    public DateTimeOffset ProposedAt { get; set; } = DateTimeOffset.UtcNow;
    public Guid? ProposedByUserId { get; set; }
    public DateTimeOffset? ConfirmedAt { get; set; }
    public Guid? ConfirmedByUserId { get; set; }
    public DateTimeOffset? RejectedAt { get; set; }
    public Guid? RejectedByUserId { get; set; }
    public string? RejectReason { get; set; }

    /// Reason supplied when the mapping was created by an explicit assignment (AssignLink) rather than a
    /// name match — null for name-match-created rows. The assignment reason is required — the domain contract
    /// (AssignUserIdentityRequest.Reason) finally gets a home. Additive, nullable (v1_40 coherence).
    public string? AssignReason { get; set; }

    /// <summary>
    /// CreatedAt uses DateTime.UtcNow while ProposedAt uses DateTimeOffset.UtcNow. These are
    /// separate clock reads.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public long ConcurrencyVersion { get; set; }
}
