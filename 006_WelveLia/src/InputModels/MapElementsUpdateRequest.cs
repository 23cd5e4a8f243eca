/*
 * Both lists start empty, so omitted callouts or nodes give empty lists, not null.
 */
using System.Collections.Generic;

namespace WelveLia.InputModels;

public class MapElementsUpdateRequest
{
    public List<CalloutRequest> Callouts { get; set; } = new();
    public List<NodeUpdateRequest> Nodes { get; set; } = new();
}
