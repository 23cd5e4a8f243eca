/*
 * Preview map payload that bundles a notation string with its node and connector lists.
 */
using System.Collections.Generic;

namespace WelveLia.ViewModels.ChatAI;

public class PreviewMapViewModel
{
    public string Notation { get; set; }
    public List<NodeViewModel> Nodes { get; set; }
    public List<ConnectorViewModel> Connectors { get; set; }
}
