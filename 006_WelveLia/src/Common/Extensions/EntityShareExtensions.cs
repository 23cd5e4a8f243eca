using WelveLia.Shared.Enums;

namespace WelveLia.Common.Extensions;

public static class EntityShareExtensions
{
    public static bool IsSupportSharing(this AccessRuleResourceType resourceType)
    {
        // Wider than the set licensed for paid tiers: it adds Action, ActionV2 and Interface.
        return resourceType is 
             AccessRuleResourceType.Script or 
            AccessRuleResourceType.DataSet or 
            AccessRuleResourceType.DiagramV1 or 
            AccessRuleResourceType.Action or 
            AccessRuleResourceType.ActionV2 or 
            AccessRuleResourceType.Interface;
    }
}
