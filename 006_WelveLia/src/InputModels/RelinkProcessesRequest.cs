/*
 * Lists the nodes to relink, a new link target and a removal flag.
 */
namespace WelveLia.InputModels;

public class RelinkProcessesRequest
{
    public List<NodeMultipleRequest> NodesIds { get; set; }

    public NodeMultipleRequest NewLinkId { get; set; }

    public bool IsRemoving { get; set; }
}
