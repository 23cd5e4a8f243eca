/*
 * Specialises the base share for a property template keyed by an int. It returns that key as the
 * entity id string and the PropertyTemplate resource type.
 */
using WelveLia.Domain.Common.Entities.Share;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Shared.Enums;

namespace WelveLia.Domain.ProcessModeling.Entities.Share;

public class PropertyTemplateShare : EntityShare
{
    public required int PropertyTemplateId { get; init; }
    public PropertyTemplate? PropertyTemplate { get; init; }

    public override string EntityIdAsString => PropertyTemplateId.ToString();

    public override AccessRuleResourceType AccessRuleResourceType =>
        AccessRuleResourceType.PropertyTemplate;
}
