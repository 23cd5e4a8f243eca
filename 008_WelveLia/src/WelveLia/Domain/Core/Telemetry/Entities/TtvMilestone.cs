/*
 * Records when a milestone of a given type occurred for the entity identified by EntityId.
 */
using WelveLia.Domain.Core.Telemetry;

namespace WelveLia.Domain.Core.Telemetry.Entities
{
    public sealed class TtvMilestone
    {
        public Guid EntityId { get; set; }
        
        public TtvMilestoneType MilestoneType { get; set; }
        
        public DateTime OccurredAt { get; set; }
        
    }
}
