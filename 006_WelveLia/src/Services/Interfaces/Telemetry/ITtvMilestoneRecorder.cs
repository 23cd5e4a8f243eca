using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Telemetry.Entities;

namespace WelveLia.Services.Interfaces.Telemetry;

/// <summary>
/// Repeated calls for the same entity and milestone should leave the first record as it was.
/// </summary>
public interface ITtvMilestoneRecorder : IScopedService
{
    /// <summary>
    /// Records first occurrence of milestone for entity.
    /// </summary>
    Task RecordFirstOccurrence(Guid entityId, TtvMilestoneType milestoneType, CancellationToken cancellationToken = default);
}
