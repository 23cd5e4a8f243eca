/*
 * Queue of map and branch id pairs for analytic property rebuilds. Items are taken off with a Try
 * method that has out parameters.
 */
namespace WelveLia.Infrastructure.BackgroundJobs;

public interface IPropertyRebuildQueue
{
    void EnqueueAnalytic(Guid mapId, Guid branchId);
    bool TryDequeueAnalytic(out Guid mapId, out Guid branchId);
}
