/*
 * Named value that belongs to one property template and can in turn be referenced by other
 * property templates.
 */
namespace WelveLia.Domain.ProcessModeling.Entities.Configuration;

public class ValueTemplate
{
    public int Id { get; set; }

    public string Name { get; set; }

    public int PropertyTemplateId { get; set; }

    public PropertyTemplate PropertyTemplate { get; set; }

    public List<PropertyTemplate> PropertyTemplates { get; set; }
}
