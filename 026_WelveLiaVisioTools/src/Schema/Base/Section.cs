using System.Xml.Serialization;

namespace WelveLia.VisioTools.Schema.Base;

/// <summary>
/// GetRow matches N exactly and returns the first match; deleted rows are not skipped.
/// </summary>
public class Section
{
    [XmlAttribute(AttributeName = "N")]
    public string? Name { get; set; }

    [XmlElement(ElementName = "Row")]
    public List<Row>? Rows { get; set; }

    /// <summary>
    /// Retrieves a row from the section based on its name.
    /// </summary>
    /// <param name="rowName">The name of the row to retrieve.</param>
    /// <returns>The row with the specified name, or null if not found.</returns>
    public Row? GetRow(string rowName) => Rows?.FirstOrDefault(r => r.Name == rowName);
}
