/*
 * Extends the hub base view with a list of typed node requests.
 */
using WelveLia.InputModels;

namespace WelveLia.ViewModels.ActionHub;

public class RemoveNodesEventViewModel: ActionHubView
{
    public List<TypedNodeMultipleRequest> Nodes {get; set; }
}
