/*
 * Specialises the base access request for a property template, whose key is an int rather than a
 * Guid, and reports the PropertyTemplate resource type.
 */
using WelveLia.Domain.Common.Entities.Share;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Shared.Enums;

namespace WelveLia.Domain.ProcessModeling.Entities.Share;

public class PropertyTemplateAccessRequest : EntityAccessRequest
{
    public required int PropertyTemplateId { get; init; }
    public PropertyTemplate? PropertyTemplate { get; init; }

    /// <summary>
    /// The int key becomes its decimal text, for example 42 gives "42".
    /// </summary>
    public override string EntityIdAsString => PropertyTemplateId.ToString();

    public override AccessRuleResourceType AccessRuleResourceType =>
        AccessRuleResourceType.PropertyTemplate;
}
