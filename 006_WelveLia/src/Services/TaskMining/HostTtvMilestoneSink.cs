/*
 * Adapts the orchestration milestone interface to the telemetry recorder by passing each
 * first-occurrence call straight through, with the same arguments.
 */
using WelveLia.Domain.Core.Telemetry.Entities;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.TaskMining.Orchestration;

namespace WelveLia.Services.TaskMining;

public sealed class HostTtvMilestoneSink(ITtvMilestoneRecorder tvMilestoneRecorder) : ITvMilestoneSink
{
    public Task RecordFirstOccurrenceAsync(
        Guid entityId,
        TtvMilestoneType milestoneType,
        CancellationToken cancellationToken = default)
    {
        return tvMilestoneRecorder.RecordFirstOccurrence(entityId, milestoneType, cancellationToken);
    }
}
