/*
 * Titled, ordered group of property templates. Its Id is generated on construction, and IsDefault
 * can be set only at creation.
 */
namespace WelveLia.Domain.ProcessModeling.Entities.Configuration;

public class PropertyTemplateGroup
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public required string Title { get; set; }

    public bool IsDefault { get; init; }

    public required int Order { get; set; }

    public List<PropertyTemplate> PropertyTemplates { get; set; } = [];
}
