using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Application.Commands.Map;
using WelveLia.Application.DTOs.ProcessModeling.Versioning;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Services.ProcessModeling.Map;

public interface IMapApplicationService : IScopedService
{
    /// <summary>
    /// Creates a new map with initial version (published) and initial draft branch.
    /// Returns the map ID and the initial draft branch ID.
    /// </summary>
    Task<(Guid MapId, Guid BranchId)> CreateNewMapAsync(
        string title,
        string notation,
        byte level,
        Guid userId,
        ShortUserDto user,
        CancellationToken ct = default,
        string? notationVariant = null,
        Guid? parentMapId = null);

    // Releases a user's exclusive lock by destroying the draft branch. No
    // version is added to the map's history: the user is abandoning work,
    // not publishing it. Callers that need mutation + discard-on-failure
    // should use ApplyBatchChangesToDraftAsync instead — the batch method
    // pulls the destroy in so a failed batch doesn't leave an orphan draft.
    Task DiscardDraftAsync(
        Guid mapId,
        Guid draftBranchId,
        Guid userId,
        CancellationToken ct = default);

    /// <summary>
    /// Soft-deletes a map by setting DeletedAt and DeletedBy without removing data.
    /// </summary>
    Task SoftDeleteMapAsync(
        Guid mapId,
        Guid userId,
        CancellationToken ct = default);

    /// <summary>
    /// Soft-deletes a map and all of its descendant maps inside the per-tree
    /// Main tree. Stamps every affected aggregate's DeletedAt / DeletedBy and
    /// triggers a single CollapseRemainingDrafts and property-filter cache
    /// refresh after the stamp. Returns the ids of every map that migrated
    /// to Recently Deleted (including the requested root when it was alive
    /// itself); already-deleted rows are skipped silently. The caller — most
    /// notably the confirm endpoint — uses this list to broadcast per-map
    /// SignalR events so every connected client renders the right banner
    /// for its current view.
    /// </summary>
    Task<IReadOnlyCollection<Guid>> SoftDeleteMapWithDescendantsAsync(
        Guid mapId,
        Guid userId,
        CancellationToken ct = default);

    /// <summary>
    /// Restores a previously soft-deleted map to an active state.
    /// </summary>
    Task RestoreMapAsync(
        Guid mapId,
        Guid userId,
        CancellationToken ct = default);

    /// <summary>
    /// Starts an editing session by applying the specified commands to a new draft branch.
    /// Returns the Guid of created temporary branch.
    /// </summary>
    Task<Guid> StartEditingAsync(
        Guid mapId,
        Guid parentBranchId,
        long parentVersion,
        Guid userId,
        CancellationToken ct = default);

    /// <summary>
    /// Publishes a draft branch by merging it with the latest published version.
    /// </summary>
    Task<PublishResultDto> PublishDraftAsync(
        Guid mapId,
        Guid targetBranchId,
        Guid userId,
        CancellationToken ct = default);

    /// <summary>
    /// Collapses all remaining draft branches of a map (except the specified target published branch)
    /// into the mainline. Used when another branch gets published (ExistingBranch replace),
    /// making all other drafts stale - their changes become snapshots in their audit trail,
    /// but their current state is discarded. Each collapsed draft gets a HistoryEntityRestored
    /// event in the mainline indicating the series of versions that were cut short.
    /// </summary>
    Task<int> CollapseRemainingDraftsAsync(
        Guid mapId,
        Guid userId,
        Guid targetPublishedBranchId,
        CancellationToken ct = default);

    /// <summary>
    /// Checks whether a branch exists for the given map.
    /// </summary>
    Task<bool> BranchExistsAsync(Guid mapId, Guid branchId, CancellationToken ct = default);

    /// <summary>
    /// Checks whether a specific branch is a published main branch (IsMainBranch = true).
    /// </summary>
    Task<bool> IsBranchPublishedAsync(Guid branchId, CancellationToken ct = default);

    /// <summary>
    /// Returns true when <paramref name="branchId"/> is the latest draft
    /// for the given map — i.e. no newer draft has been started against
    /// the same map. Per-map draft cursoring is retired in favor of
    /// per-user per-map drafts, so the caller's open branch is only
    /// "current" when there is no peer draft with a higher version.
    /// </summary>
    Task<bool> IsLatestDraftBranchAsync(Guid mapId, Guid branchId, CancellationToken ct = default);

    /// <summary>
    /// Forks a map from a specific version, creating a new fork at the same level.
    /// Returns the newly created mapId.
    /// </summary>
    Task<Guid> ForkMapAsync(
        Guid mapId,
        Guid sourceBranchId,
        long version,
        string newBranchName,
        Guid userId,
        CancellationToken ct = default);

    /// <summary>
    /// Applies commands to a draft branch in a single transaction, including optional audit trail operations.
    /// Follows Option C architecture: single unit of work, no partial commits, no split state.
    ///
    /// hot: when true (default) every command's writes land on the buffered hot layer and only the four
    /// per-batch hooks fire — the canonical interactive-edit path. When false the legacy per-command
    /// save+hook loop runs inside the same transaction (initial-import shape, now in cold layer).
    /// Every recordEntityEvent op with Mode=SetPropertyValue triggers map-level AST recomputation in both.
    /// </summary>
    Task<(long NewVersion, Guid OperationId)> ApplyBatchChangesToDraftAsync(
        UserDto user,
        Guid mapId,
        Guid draftBranchId,
        IEnumerable<BaseMapCommand> commands,
        bool useHotLayer = true,
        CancellationToken ct = default);

    /// <summary>
    /// Late-binding variant: the lambda receives the loaded draft aggregate so callers can read
    /// fresh state (e.g. <c>aggregate.Notation.Nodes[…]</c>) and build commands that need it without
    /// a separate GetCanvas round-trip before the apply.
    /// Same <c>hot</c> flag semantics as the list-based overload.
    /// </summary>
    Task<(long NewVersion, Guid OperationId)> ApplyBatchChangesToDraftAsync(
        UserDto user,
        Guid mapId,
        Guid draftBranchId,
        Func<MapAggregate, ICollection<BaseMapCommand>> buildCommands,
        bool useHotLayer = true,
        CancellationToken ct = default);

    /// <summary>
    /// Links a child (nested) map to a node within a host map's draft branch.
    /// Dispatches <see cref="RecheckLinkNestedMapCommand"/> that:
    /// <list type="bullet">
    /// <item>tracks a <see cref="ProductLinkEntity"/> for this (host product, child estimate) pair and updates its version in place on re-link</item>
    /// <item>inherits the transitive closure of the child's own outgoing product links so the ship graph stays complete in one hop</item>
    /// <item>runs cycle detection over the combined product graph (including ancestor chains) and fails with <c>LinkedMapCycleDetected</c> on cycles</item>
    /// <item>syncs the host map's own MapEntity pointer (ActiveMapEntityId + MonitoredMapEntityId); when re-linking to <c>linkedMapId == nodeId</c> the host is promoted to main-tree (<c>LinkSelfAsMainTree</c>)</item>
    /// </list>
    /// Returns the new version number.
    ///
    /// After linking, this applies cascade level propagation: the linked subtree
    /// is re-leveled so every descendant sits exactly one tier below its parent.
    /// If the moved subtree would push any node past the slowest tier, the cascade
    /// is aborted with <see cref="WelveLia.Common.Exceptions.BusinessRuleException"/>
    /// with code <c>MapLevelChangeLimitExceeded</c> and the host branch is left untouched.
    /// </summary>
    Task<long> LinkNestedMapWithRelevelAsync(
        Guid parentMapId,
        Guid branchId,
        Guid nodeId,
        Guid childMapId,
        UserDto user,
        CancellationToken ct = default);

    /// <summary>
    /// Publishes a draft branch as a new mainline branch (fork from published).
    /// If the source branch was forked from a published branch (same version/ParentMaintenanceBranchId),
    /// the source branch becomes the new mainline with that ParentMaintenanceBranchId.
    /// Otherwise, the source branch itself becomes the mainline.
    /// Returns PublishResultDto with MapId, NewBranchId, Version, and PublishState.
    /// Used for "Publish a new process" operation.
    /// </summary>
    Task<PublishResultDto> PublishDraftAsNewMainlineAsync(
        Guid mapId,
        Guid branchId,
        Guid userId,
        CancellationToken ct = default);

    /// <summary>
    /// Gets the aggregate map for a specific map ID, branch ID, and version.
    /// </summary>
    Task<MapAggregate> GetMapVersionAsync(
        Guid mapId,
        Guid branchId,
        long version,
        CancellationToken ct = default);

    /// <summary>
    /// Returns branch overview data for a map (mainline, published snapshots, drafts).
    /// </summary>
    Task<MapBranchesOverviewDto> GetBranchesOverviewAsync(
        Guid mapId,
        CancellationToken ct = default);

    /// <summary>
    /// Recalculates NodePropertyState.DynamicUsedBy on the aggregate and dispatches the returned commands.
    /// Used as the publish-preflight recompute and the explicit recalculate-properties action.
    /// </summary>
    Task<int> ApplyPropertyActualizationAsync(
        Guid mapId,
        Guid draftBranchId,
        PropertyActualizationData actualizationData,
        IPropertyActualizationService actualizationService,
        Guid userId,
        CancellationToken ct = default);
}
