using WelveLia.Domain.Core.Telemetry.Entities;

namespace WelveLia.TaskMining.Orchestration;

/// <summary>
/// First-write-wins sink for one milestone row per <c>(EntityId, MilestoneType)</c>,
/// through which run lifecycle milestones are recorded.
/// </summary>
public interface ITvMilestoneSink
{
    /// <summary>
    /// Records the milestone only if no row already exists for
    /// <c>(<paramref name="entityId"/>, <paramref name="milestoneType"/>)</c>.
    /// </summary>
    /// <param name="entityId">The parent aggregate's id.</param>
    /// <param name="milestoneType">Which milestone.</param>
    /// <param name="cancellationToken">Cancels the underlying call.</param>
    Task RecordFirstOccurrenceAsync(
        Guid entityId,
        TtvMilestoneType milestoneType,
        CancellationToken cancellationToken = default);
}
