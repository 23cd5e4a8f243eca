/*
 * Declares asynchronous operations that keep the materialized product and analytic tree
 * projections in step with map data. They sync one map's title, identifier, level or approval
 * status, attach and detach tree edges, materialize published maps, and rebuild a whole tree. Each
 * call takes a cancellation token and returns a Task with no result.
 */
using WelveLia.Shared.Enums;

namespace WelveLia.Application.Interfaces.ProcessModeling.Tree;

/// <summary>
/// Материализует проекции деревьев процессов (продуктового и аналитического).
/// </summary>
public interface ITreeMaterializerService
{
    /// <summary>
    /// Only the analytic tree has a lock method here; the product tree has none.
    /// </summary>
    Task AcquireAnalyticTreeLockAsync(CancellationToken ct);

    Task SyncMapTitleAsync(Guid mapId, string newTitle, CancellationToken ct);

    Task SyncMapIdentifierAsync(Guid mapId, string identifier, CancellationToken ct);

    Task SyncMapLevelAsync(Guid mapId, byte level, CancellationToken ct);

    Task ReevaluateMapLevelLinksAsync(Guid mapId, CancellationToken ct);

    Task SyncApprovalStatusAsync(Guid mapId, ApprovalState status, DateTime? approveDate, CancellationToken ct);

    Task AttachAnalyticAsync(Guid parentMapId, Guid childMapId, CancellationToken ct);

    Task DetachAnalyticAsync(Guid childMapId, CancellationToken ct);

    Task DetachProductIfPublishedAsync(Guid parentMapId, Guid branchId, Guid childMapId, CancellationToken ct);

    Task MaterializePublishedMapAsync(Guid mapId, Guid publishBranchId, IReadOnlyCollection<Guid> childMapIds, CancellationToken ct);

    Task MaterializeLatestPublishedMapAsync(Guid mapId, CancellationToken ct);

    Task RebuildAnalyticTreeAsync(CancellationToken ct);

    Task RebuildProductTreeAsync(CancellationToken ct);
}
