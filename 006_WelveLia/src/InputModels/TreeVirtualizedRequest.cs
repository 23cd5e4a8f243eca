/*
 * Requests tree nodes by an optional node id or several parents, optionally filtered by approval
 * state.
 */
using WelveLia.Shared.Enums;

namespace WelveLia.InputModels;

public class TreeVirtualizedRequest
{
    public Guid? NodeId { get; set; }
    public List<NodeMultipleRequest> ParentIds { get; set; }
    public ApprovalState? Status { get; set; }
    public bool? LoadVirtual { get; set; }
}
