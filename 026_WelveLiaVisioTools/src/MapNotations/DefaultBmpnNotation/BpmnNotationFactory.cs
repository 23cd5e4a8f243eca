/*
 * Builds BPMN export maps and nodes: an empty default map, a map filled with given nodes and
 * connectors and tied to a parent node, and a collapsed sub-process node used as a link. Sizes are
 * looked up in DefaultShapeSettings under the "bpmn" notation key, and both maps are created with
 * paper disabled.
 */
using WelveLia.PmmCore.Schema;
using WelveLia.Shared.Constants;
using WelveLia.VisioTools.Schema.Base;

namespace WelveLia.VisioTools.MapNotations.DefaultBmpnNotation;

/// <summary>BPMN notation factory with default shape dimensions.</summary>
public sealed class BpmnNotationFactory : INotationFactory
{
    public string Notation => "bpmn";

    /// <summary>
    /// The default map starts with an empty node list and sets neither Connectors nor ParentNodeId.
    /// </summary>
    public ExportMap CreateDefaultMap() => new()
    {
        Nodes        = [],
        Name         = "Viso",
        PaperEnabled = false,
        Notation     = "bpmn"
    };

    public ExportMap CreateMap(string name, string parentNodeId,
        List<ExportNode> nodes, List<ExportConnector> connectors) => new()
    {
        Name         = name,
        Nodes        = nodes,
        PaperEnabled = false,
        Connectors   = connectors,
        Notation     = "bpmn",
        ParentNodeId = parentNodeId
    };

    public ExportNode CreateLinkNode(string text)
    {
        // Link nodes are always sized and typed as collapsed sub-processes. A null text becomes an
        // empty string, and each call gets a fresh GUID id.
        var (width, height) = DefaultShapeSettings.GetSize(Notation, "sub_process_collapsed");
        return new ExportNode
        {
            Width      = width,
            Height     = height,
            Callouts   = [],
            Children   = [],
            Properties = [],
            Text       = text ?? "",
            Type       = "sub_process_collapsed",
            Id         = Guid.NewGuid().ToString()
        };
    }

    public (int width, int height) GetDefaultNodeSize(Shape shape) =>
        DefaultShapeSettings.GetSize(Notation, shape.Type);
}
