/*
 * Builds EPC export maps and nodes keyed on the "epc" notation: an empty default map, a map with
 * given nodes and connectors tied to a parent node, and a link node drawn as an activity. Node
 * sizes come from DefaultShapeSettings by shape type, and paper is disabled on both maps.
 */
using WelveLia.PmmCore.Schema;
using WelveLia.Shared.Constants;
using WelveLia.VisioTools.Schema.Base;

namespace WelveLia.VisioTools.MapNotations.DefaultEpcNotation;

/// <summary>EPC notation factory with default shape dimensions.</summary>
public sealed class EpcNotationFactory : INotationFactory
{
    public string Notation => "epc";

    public ExportMap CreateDefaultMap() => new()
    {
        Nodes        = [],
        Name         = "Viso",
        PaperEnabled = false,
        Notation     = "epc"
    };

    public ExportMap CreateMap(string name, string parentNodeId,
        List<ExportNode> nodes, List<ExportConnector> connectors) => new()
    {
        Name         = name,
        Nodes        = nodes,
        PaperEnabled = false,
        Connectors   = connectors,
        Notation     = "epc",
        ParentNodeId = parentNodeId
    };

    public ExportNode CreateLinkNode(string text)
    {
        // Link nodes use the activity size. Unlike the default map, they carry an explicit style
        // with fixed fill and border colours. A null text becomes empty, and each node gets a new
        // GUID.
        var (width, height) = DefaultShapeSettings.GetSize(Notation, "activity");
        return new ExportNode
        {
            Width      = width,
            Height     = height,
            Callouts   = [],
            Children   = [],
            Properties = [],
            Text       = text ?? "",
            Style      = new Style { FillColor = "#A5FF6CE6", BorderColor = "#95DE64" },
            Type       = "activity",
            Id         = Guid.NewGuid().ToString()
        };
    }

    /// <summary>
    /// The size depends only on the shape's Type, because the notation is always "epc".
    /// </summary>
    public (int width, int height) GetDefaultNodeSize(Shape shape) =>
        DefaultShapeSettings.GetSize(Notation, shape.Type);
}
