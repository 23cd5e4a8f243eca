/*
 * Graph queries and synchronisation for process maps. It reads variants, step paths, deviations
 * and actor-system usage for each process map id, and reads conformance and event paths for each
 * case id. On the write side it syncs single vertices and edges, or rebuilds the whole graph of
 * one map.
 */
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Models.Graph.Dto;

namespace WelveLia.AI.Services.Graph;

public interface IGraphRepository
{
    Task<PigProcessVariant[]> FindVariantsAsync(Guid processMapId, CancellationToken cancellationToken = default);
    Task<PigProcessStep[]> GetProcessPathAsync(Guid processMapId, CancellationToken cancellationToken = default);
    Task<Deviation[]> FindDeviationsAsync(Guid processMapId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Keyed by case id rather than by process map id, as TraceCasePathAsync is too.
    /// </summary>
    Task<ConformanceResult> CheckConformanceAsync(Guid caseId, CancellationToken cancellationToken = default);
    Task<EventPath> TraceCasePathAsync(Guid caseId, CancellationToken cancellationToken = default);
    Task<ActorSystemMatrix> GetActorSystemUsageAsync(Guid processMapId, CancellationToken cancellationToken = default);

    Task SyncVertexAsync(GraphVertex vertex, CancellationToken cancellationToken = default);
    Task SyncEdgeAsync(GraphEdge edge, CancellationToken cancellationToken = default);
    Task RebuildGraphAsync(Guid processMapId, CancellationToken cancellationToken = default);
}
