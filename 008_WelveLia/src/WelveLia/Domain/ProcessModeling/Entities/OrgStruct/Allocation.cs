/*
 * Assigns a position to a node, with an optional worker and optional index, plus an integer Type
 * code and a float Value; it derives from AuditableEntity keyed by Guid.
 */
using WelveLia.Domain.Common.Entities;

namespace WelveLia.Domain.ProcessModeling.Entities.OrgStruct;

public class Allocation : AuditableEntity<Guid>
{
    public Guid PositionId { get; set; }
    public Guid? WorkerId { get; set; }
    public Guid NodeId { get; set; }
    public int? Index { get; set; }
    public int Type { get; set; }
    public float Value { get; set; }
}
