/*
 * Event view for flow nodes created under a parent, together with the parent's version and the
 * inherited user id.
 */
using WelveLia.Shared.ViewModels.ProcessModeling;

namespace WelveLia.ViewModels.ActionHub;


public class CreateNodesEventView : ActionHubView
{
    public Guid ParentId { get; init; }
    
    public int ParentVersion { get; init; }
    
    
    public List<FlowNodeViewModel> Nodes { get; set; } = new();
}
