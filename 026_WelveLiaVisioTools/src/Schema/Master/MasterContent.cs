using System.Xml.Serialization;
using WelveLia.Shared.Models;
using WelveLia.VisioTools.Schema.Base;

namespace WelveLia.VisioTools.Schema.Master;

[XmlRoot(ElementName = "MasterContents", Namespace = "http://schemas.microsoft.com/office/visio/2012/main")]
public class MasterContent
{
    /*
     * NOTE: ☠ There was a problem with the XML deserializer: It fails to deserialize the "Shape" element if
     * attribute "xsi:type" is not correctly defined. Using polymorphic deserialization with
     * [XmlArrayItem(..., Type = typeof(Shape))] instead of elements as workaround, like it is done here.
     */

    [XmlIgnore]
    public string? MasterId { get; set; }

    [XmlArray(ElementName = "Shapes"), XmlArrayItem(ElementName = "Shape", Type = typeof(Shape))]
    public List<Shape>? Shapes { get; set; }

    /// <summary>
    /// Single() throws unless the master holds exactly one top-level shape. Width, Height and the
    /// connection points all read through it.
    /// </summary>
    public Shape Shape => Shapes!.Single();

    public double Width => Shape.GetCellValue<double>("Width");
    public double Height => Shape.GetCellValue<double>("Height");

    public List<PointD> GetConnectionPoints(double shapeHeight)
    {
        var points = new List<PointD>();

        var connectionSection = Shape.GetSection("Connection");
        if (connectionSection?.Rows != null)
        {
            foreach (var row in connectionSection.Rows)
            {
                var x = row.GetCellValue<double>("X");
                var y = row.GetCellValue<double>("Y");
                // The bottom-up Y of the cell becomes top-down. A height of 2 with Y 0.5 gives
                // 1.5.
                points.Add(new PointD(x, shapeHeight - y));
            }
        }

        return points;
    }

    public PointD GetConnectionPointByName(string connectionName, double shapeHeight)
    {
        var points = GetConnectionPoints(shapeHeight);

        // connectionName are of the form: "Connections.X1", "Connections.X2", etc.
        var parts = connectionName.Split(".");
        // The first character after the dot is skipped, so "X3" gives 3, which is the third row
        // (index 2). Any other form, or an index out of range, falls to the origin.
        if (parts.Length == 2 && int.TryParse(parts[1][1..], out int index) && index > 0 && index <= points.Count)
        {
            return points[index - 1];
        }

        // Default to the origin if not found
        return new PointD(0, 0);
    }
}
