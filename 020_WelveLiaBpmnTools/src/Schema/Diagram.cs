using System.Xml.Serialization;
using WelveLia.BpmnTools.Constants;
using WelveLia.Shared.Interfaces;

namespace WelveLia.BpmnTools.Schema;

/// <summary>
/// BPMN diagram interchange: bpmndi:BPMNDiagram with its plane, shapes and edges.
/// </summary>
public class BPMNDiagram
{
    [XmlAttribute("id")] public string? Id { get; set; }
    [XmlElement("BPMNPlane", Namespace = BpmnConstants.Schemas.BpmnDI)] public BPMNPlane Plane { get; set; }
}

public class BPMNPlane
{
    [XmlAttribute("bpmnElement")] public string? BpmnElement { get; set; }
    [XmlElement("BPMNShape", Namespace = BpmnConstants.Schemas.BpmnDI)] public List<BPMNShape> BPMNShapes { get; set; } = [];
    [XmlElement("BPMNEdge", Namespace = BpmnConstants.Schemas.BpmnDI)] public List<BPMNEdge> BPMNEdges { get; set; } = [];
}

public class BPMNShape
{
    [XmlAttribute("bpmnElement")] public string BpmnElement { get; set; }
    [XmlAttribute("isExpanded")] public bool IsExpanded { get; set; }
    /// <summary>
    /// Colours as bpmn.io (bioc:fill) and the BPMN colour extension (color:border-color) write them.
    /// </summary>
    [XmlAttribute("fill", Namespace = "http://bpmn.io/schema/bpmn/biocolor/1.0")] public string? Fill { get; set; }
    [XmlAttribute("border-color", Namespace = "http://www.omg.org/spec/BPMN/non-normative/color/1.0")] public string? BorderColor { get; set; }
    [XmlElement("Bounds", Namespace = BpmnConstants.Schemas.DC)] public Bounds Bounds { get; set; }
    [XmlElement("BPMNLabel", Namespace = BpmnConstants.Schemas.BpmnDI)] public BPMNLabel? BPMNLabel { get; set; }
}

public class BPMNEdge
{
    [XmlAttribute("bpmnElement")] public string BpmnElement { get; set; }
    [XmlElement("waypoint", Namespace = BpmnConstants.Schemas.DI)] public List<Waypoint> Waypoints { get; set; } = [];
    [XmlElement("BPMNLabel", Namespace = BpmnConstants.Schemas.BpmnDI)] public BPMNLabel? BPMNLabel { get; set; }
}

public class BPMNLabel
{
    [XmlElement("Bounds", Namespace = BpmnConstants.Schemas.DC)] public Bounds? Bounds { get; set; }
}

public class Bounds : IBounds
{
    [XmlAttribute("x")] public double X { get; set; }
    [XmlAttribute("y")] public double Y { get; set; }
    [XmlAttribute("width")] public double Width { get; set; }
    [XmlAttribute("height")] public double Height { get; set; }

    /// <summary>
    /// True when these bounds lie wholly inside <paramref name="outer"/>, edges included; false for null.
    /// </summary>
    public bool Within(Bounds? outer) =>
        outer != null && X >= outer.X && Y >= outer.Y && X + Width <= outer.X + outer.Width && Y + Height <= outer.Y + outer.Height;
}

/// <summary>
/// A class, so == in WaypointsHelper compares references, not coordinates.
/// </summary>
public class Waypoint : IPointD
{
    [XmlAttribute("x")] public double X { get; set; }
    [XmlAttribute("y")] public double Y { get; set; }
}

public record Size(double W, double H);

public record RectangleDto(string Id, double X, double Y, double Width, double Height);
