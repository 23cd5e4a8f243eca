using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Map;

namespace WelveLia.Domain.ProcessModeling.Events;

/// <summary>
/// Represents branch metadata for event versioning.
/// Branches enable map versioning/drafts where changes are isolated until published.
/// </summary>
public class BranchInfoEntity
{
    /// <summary>
    /// Unique identifier for this branch.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// LTree path representing the branch hierarchy.
    /// Main branch: "root"
    /// Child branches: "root.branchId" or "root.parentBranch.branchId"
    /// Supports unlimited nesting with efficient ancestor queries.
    /// </summary>
    public LTree? Path { get; set; }

    /// <summary>
    /// Map this branch belongs to.
    /// </summary>
    public Guid MapId { get; set; }

    /// <summary>
    /// Navigation property to the Map.
    /// </summary>
    public virtual Entities.Map.Map Map { get; set; } = null!;

    /// <summary>
    /// Variant number for this branch.
    /// Starts at 1 and increments for each new branch created from the same parent at the same version.
    /// Example: If Branch A and Branch B are both created from main at version 5, 
    /// Branch A gets variant 1 and Branch B gets variant 2.
    /// </summary>
    public long Variant { get; init; } = 1;

    /// <summary>
    /// Parent branch ID.
    /// Null for main branch.
    /// Branches are created by forking from a parent branch.
    /// </summary>
    public Guid? ParentBranchId { get; set; }

    /// <summary>
    /// Navigation property to the parent branch.
    /// Null for main branch.
    /// </summary>
    public virtual BranchInfoEntity? ParentBranch { get; set; }

    /// <summary>
    /// Parent version this branch forked from.
    /// Events from version 0 to ForkedAtVersion (inclusive) are inherited from parent.
    /// Events after ForkedAtVersion belong to this branch.
    /// </summary>
    public long ForkedAtVersion { get; set; }

    /// <summary>
    /// Timestamp when this branch was created.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; }

    // ========================================
    // Publishing fields
    // ========================================

    /// <summary>
    /// Navigation property to published version (if this branch was published).
    /// Null if not published.
    /// This is the single source of truth for publishing status and version number.
    /// </summary>
    public virtual PublishedVersionEntity? PublishedVersion { get; set; }

    // ========================================

    /// <summary>
    /// Soft delete timestamp.
    /// When set, this replaces the separate branch_deletions table.
    /// </summary>
    public DateTimeOffset? DeletedOn { get; set; }

    /// <summary>
    /// User who deleted this branch/draft.
    /// </summary>
    public Guid? DeletedBy { get; set; }

    // ========================================
    // Navigation properties
    // ========================================

    /// <summary>
    /// Child branches forked from this branch.
    /// </summary>
    public virtual ICollection<BranchInfoEntity> ChildBranches { get; set; } = [];
}
