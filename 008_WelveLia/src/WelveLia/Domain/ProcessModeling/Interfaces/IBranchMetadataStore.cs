using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.ProcessModeling.ValueObjects;

namespace WelveLia.Domain.ProcessModeling.Interfaces;

/// <summary>
/// Repository for managing branch and version metadata (PostgreSQL)
/// </summary>
public interface IBranchMetadataStore
{
    /// <summary>
    /// Gets current version information for branch (BranchInfo)
    /// </summary>
    Task<BranchInfo> GetBranchInfoAsync(Guid branchId, CancellationToken ct = default);

    /// <summary>
    /// Gets full branch history (for map.BranchHistory)
    /// </summary>
    Task<IEnumerable<BranchInfo>> GetBranchHistoryAsync(Guid branchId,
        CancellationToken ct = default);

	/// <summary>
	/// Saves branch information and creates a new published version entity atomically
	/// </summary>
	Task SaveBranchInfoAsync(
        BranchInfo branchInfo,
        PublishedVersionEntity newPublished,
        CancellationToken ct = default);

	/// <summary>
	/// Gets all child branches that have the specified branch as parent (direct children only)
	/// </summary>
	Task<IEnumerable<BranchInfo>> GetDescendantBranchesAsync(Guid parentBranchId, CancellationToken ct = default);

    /// <summary>
    /// Marks a branch as deleted by deleting its PublishedVersion
    /// </summary>
    Task MarkBranchAsDeletedAsync(Guid branchId, Guid userId, CancellationToken ct = default);

    /// <summary>
    /// Hard deletes branches that have the specified branch as their parent
    /// </summary>
    Task<int> DeleteBranches(Guid parentBranchId, Guid userId, CancellationToken ct);

    /// <summary>
    /// This is a soft delete, unlike the hard delete in DeleteBranches. It covers every branch of
    /// the aggregate, not just one parent's direct children.
    /// </summary>
    Task<int> SoftDeleteBranchesByAggregateId(Guid aggregateId, Guid userId, CancellationToken ct = default);
    /// <summary>
    /// The counterpart of SoftDeleteBranchesByAggregateId. Only soft-deleted branches can return,
    /// since DeleteBranches hard-deletes. Unlike the delete calls, it takes no userId.
    /// </summary>
    Task<int> RestoreBranchesByAggregateId(Guid aggregateId, CancellationToken ct = default);

    /// <summary>
    /// Checks if a branch has a published version (PublishedVersion record).
    /// Returns true if the branch has been published, false otherwise.
    /// </summary>
    Task<bool> IsBranchPublishedAsync(Guid branchId, CancellationToken ct = default);

    /// <summary>
    /// Checks if a branch is the latest draft branch for its map.
    /// Returns true if the branch is the latest branch in BranchHistory and has no PublishedVersion record.
    /// This is used at UI level to control editability of branch tabs.
    /// </summary>
    Task<bool> IsLatestDraftBranchAsync(Guid mapId, Guid branchId, CancellationToken ct = default);

    /// <summary>
    /// Gets the branch ID of the latest draft branch for the specified map.
    /// Returns the latest branch in BranchHistory that doesn't have a PublishedVersion record.
    /// This optimized method avoids loading full history when only the latest draft branch ID is needed.
    /// </summary>
    /// <param name="mapId">The map aggregate ID</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>The latest draft branch ID, or null if all branches are published or no branches exist</returns>
    Task<Guid?> GetLatestDraftBranchIdAsync(Guid mapId, CancellationToken ct = default);

    /// <summary>
    /// Gets all draft branches for the specified map (branches without PublishedVersion record).
    /// </summary>
    Task<IEnumerable<BranchInfo>> GetAllDraftBranchesAsync(Guid mapId, CancellationToken ct = default);

    /// <summary>
    /// Soft deletes all draft branches for the specified map.
    /// </summary>
    Task<int> SoftDeleteAllDraftBranchesAsync(Guid mapId, Guid userId, CancellationToken ct = default);

    /// <summary>
    /// Soft deletes all draft branches for the specified map, EXCEPT the specified branch.
    /// Used when reverting to a specific published version to preserve the target branch.
    /// </summary>
    Task<int> SoftDeleteAllDraftBranchesAsync(Guid mapId, Guid userId, Guid targetPublishedBranchId, CancellationToken ct = default);
}
