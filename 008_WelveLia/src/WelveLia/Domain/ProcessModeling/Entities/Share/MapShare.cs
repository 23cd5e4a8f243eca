/*
 * Specialises the base share for a map. It turns the required map Guid into the entity id string
 * and fixes the resource type to Map.
 */
using WelveLia.Domain.Common.Entities.Share;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Shared.Enums;

namespace WelveLia.Domain.ProcessModeling.Entities.Share;

public class MapShare : EntityShare
{
    public required Guid MapId { get; init; }
    public Map.Map? Map { get; init; }

    public override string EntityIdAsString => MapId.ToString();

    public override AccessRuleResourceType AccessRuleResourceType =>
        AccessRuleResourceType.Map;
}
