/*
 * Models a Visio shape with nested child shapes, exposing geometry, text position and relationship
 * data derived from its ShapeSheet cells. Position and membership lists can be overridden by
 * assignment; until then, each read recomputes from the cells, so changes to Cells show through.
 * Relationship ids come from parsing the Relationships cell formula, and the boundary host id
 * comes from the PinX formula.
 */
using System.Xml.Serialization;
using WelveLia.VisioTools.Helpers;
using WelveLia.VisioTools.VisioConstants.Enums;

namespace WelveLia.VisioTools.Schema.Base;

public class Shape : ShapeSheet
{
    [XmlAttribute(AttributeName = "ID")]
    public long Id { get; set; }

    [XmlAttribute(AttributeName = "NameU")]
    public string? NameU { get; set; }

    [XmlAttribute(AttributeName = "Name")]
    public string? Name { get; set; }

    [XmlAttribute(AttributeName = "Type")]
    public string? Type { get; set; }

    [XmlAttribute(AttributeName = "Master")]
    public int MasterId { get; set; }

    [XmlAttribute(AttributeName = "MasterShape")]
    public int MasterShapeId { get; set; }

    [XmlElement(ElementName = "Text")]
    public Text? Text { get; set; }

    [XmlArray(ElementName = "Shapes"), XmlArrayItem(ElementName = "Shape")]
    public List<Shape>? Shapes { get; set; }

    // With these allow orverride properties from parent ProcessColumns Shape
    private double? _x;
    private double? _y;
    private List<long>? _childIds;
    private List<long>? _calloutIds;

    [XmlIgnore]
    public string? BaseType { get; set; }

    // Computed properties that derive values from the UI Cells
    [XmlIgnore]
    public double X
    {
        // A set value wins; otherwise PinX is read with unit conversion, and a missing or
        // unparsable cell gives 0.
        get => _x ?? this.GetCellValue<double>("PinX");
        set => _x = value;
    }
    [XmlIgnore]
    public double Y
    {
        get => _y ?? this.GetCellValue<double>("PinY");
        set => _y = value;
    }

    public double Width => this.GetCellValue<double>("Width");
    public double Height => this.GetCellValue<double>("Height");
    public string? FillColor => this.GetCellValue<string>("FillForegnd");
    public string? FillPattern => this.GetCellValue<string>("FillPattern");

    // Returns TRUE if TextX/TextY coordinates are overrided manually
    public double TextX => this.GetCellValue<double>("TxtPinX");
    public double TextY => this.GetCellValue<double>("TxtPinY");
    /// <summary>
    /// True when either text pin cell exists on the shape itself, even if its value is 0.
    /// </summary>
    public bool HasTextPin => Cells?.Any(cell => cell.PropertyName == "TxtPinX" || cell.PropertyName == "TxtPinY") == true;

    public string? BpmnName => this.GetSectionCellValue<string>("Property", "BpmnName", "Value");

    [XmlIgnore]
    public List<long> ChildIds
    {
        // Without an assigned list, both container and list memberships are requested from the
        // Relationships formula; if there is no such cell, the result is an empty list.
        get => _childIds ?? GetRelationships([RelationshipType.MemberOfContainer, RelationshipType.MemberOfList]);
        set => _childIds = value;
    }

    [XmlIgnore]
    public List<long> CalloutIds
    {
        get => _calloutIds ?? GetRelationships([RelationshipType.Callout]);
        set => _calloutIds = value;
    }

    public long? BoundaryHostId => GetBoundaryHostId();
}
