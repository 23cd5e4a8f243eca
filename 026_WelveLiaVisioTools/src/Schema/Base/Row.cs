/*
 * One row of a ShapeSheet section, holding its cells and giving typed access to them by cell name.
 */
using System.Xml.Serialization;

namespace WelveLia.VisioTools.Schema.Base;

public class Row
{
    [XmlAttribute(AttributeName = "N")]
    public string? Name { get; set; }

    [XmlAttribute(AttributeName = "T")]
    public string? Type { get; set; }

    [XmlAttribute(AttributeName = "IX")]
    public string? Index { get; set; }

    [XmlAttribute(AttributeName = "Del")]
    public string? Deleted { get; set; }

    /// <summary>
    /// Null when IX is absent or not an integer; for example, "2" gives 2.
    /// </summary>
    [XmlIgnore]
    public int? IndexValue =>
        int.TryParse(Index, out var value) ? value : null;

    /// <summary>
    /// Only the exact value "1" marks the row as deleted.
    /// </summary>
    [XmlIgnore]
    public bool IsDeleted => Deleted == "1";

    [XmlElement(ElementName = "Cell")]
    public List<Cell>? Cells { get; set; }

    public T? GetCellValue<T>(string propertyName)
    {
        var cell = Cells?.FirstOrDefault(c => c.PropertyName == propertyName);
        return cell is not null ? cell.GetValue<T>() : default;
    }
}
