/*
 * Rebuilds a projection for one branch of one map, addressed by both ids.
 */
namespace WelveLia.Services.ProcessModeling.Projections;

public interface IProjectionRebuildService
{
    Task RebuildProjectionAsync(Guid mapId, Guid branchId, CancellationToken ct = default);
}
