
/*
 * Extends the hub base view with optional node update requests.
 */
using WelveLia.InputModels;

namespace WelveLia.ViewModels.ActionHub;

public class NodeChangeEventView: ActionHubView
{
   public IEnumerable<NodeUpdateRequest>? Nodes { get; set; }
}
