using System.Xml.Serialization;
using WelveLia.VisioTools.Helpers;
using WelveLia.VisioTools.VisioConstants.Enums;

namespace WelveLia.VisioTools.Schema.Base;

/// <summary>
/// This is the base for page and shape sheets. Every lookup takes the first name match and yields
/// default, never throwing, when a section, row or cell is missing.
/// </summary>
public abstract class ShapeSheet
{
    [XmlElement("Cell")]
    public List<Cell>? Cells { get; set; }

    [XmlElement("Section")]
    public List<Section>? Sections { get; set; }

    public T? GetCellValue<T>(string propertyName)
    {
        var cell = Cells?.FirstOrDefault(c => c.PropertyName == propertyName);
        return cell is not null ? cell.GetValue<T>() : default;
    }

    /// <summary>
    /// Retrieves a cell value from a specific section and row.
    /// </summary>
    /// <param name="sectionName">The name of the section.</param>
    /// <param name="rowName">The name of the row.</param>
    /// <param name="propertyName">The name of the property.</param>
    /// <returns>The value of the specified cell, or the default value if not found.</returns>
    public T? GetSectionCellValue<T>(string sectionName, string rowName, string propertyName)
    {
        var section = GetSection(sectionName);
        var row = section?.GetRow(rowName);
        return row is not null ? row.GetCellValue<T>(propertyName) : default;
    }

    /// <summary>
    /// Retrieves a section from the shape sheet based on its name.
    /// </summary>
    /// <param name="sectionName">The name of the section to retrieve.</param>
    /// <returns>The section with the specified name, or null if not found.</returns>
    public Section? GetSection(string sectionName) => Sections?.FirstOrDefault(s => s.Name == sectionName);

    /// <summary>
    /// Retrieves the relationships of the shape based on the specified relationship types.
    /// </summary>
    /// <param name="relationshipTypes">The types of relationship to retrieve.</param>
    /// <returns>The parsed related shape IDs.</returns>
    public List<long> GetRelationships(List<RelationshipType> relationshipTypes)
    {
        // Related IDs live in the formula (F) of the Relationships cell, not in its value. With no
        // such cell the result is an empty list.
        var head = Cells?.FirstOrDefault(c => c.PropertyName == "Relationships");
        if (head is null)
            return [];

        return ExpressionParser.ParseShapeRelationships(head.PropertyFunction, relationshipTypes);
    }

    public long? GetBoundaryHostId()
    {
        // The formula passed here is null when PinX is absent or carries no formula.
        var boundaryId = Cells?.FirstOrDefault(c => c.PropertyName == "PinX")?.PropertyFunction;
        return ExpressionParser.ParseBoundaryEventHostShapeId(boundaryId);
    }

    public bool CheckedAction(string actionName)
    {
        // Actions rows keep their state in the Checked cell, while Property and User rows use
        // Value.
        var value = this.GetSectionCellValue<string>("Actions", actionName, "Checked");
        return value == "1";
    }

    public bool CheckedProperty(string propertyName)
    {
        var value = this.GetSectionCellValue<string>("Property", propertyName, "Value");
        return value == "1";
    }

    public bool CheckedUserProperty(string propertyName)
    {
        var value = this.GetSectionCellValue<string>("User", propertyName, "Value");
        return value == "1";
    }

    /// <summary>
    /// This is not the negation of CheckedUserProperty. A missing cell or any other value makes
    /// both false.
    /// </summary>
    public bool UncheckedUserProperty(string propertyName)
    {
        var value = this.GetSectionCellValue<string>("User", propertyName, "Value");
        return value == "0";
    }
}
