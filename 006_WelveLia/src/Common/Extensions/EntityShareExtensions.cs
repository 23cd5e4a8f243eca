using WelveLia.Shared.Enums;

namespace WelveLia.Common.Extensions;

public static class EntityShareExtensions
{
    public static bool IsSupportSharing(this AccessRuleResourceType resourceType)
    {
        // The types that have shares (ShareAccessEvaluationService's queries): maps, catalogs and property templates, and
        // also task-recorder projects, task-record series and business processes.
        return resourceType is 
             AccessRuleResourceType.PropertyTemplate or 
            AccessRuleResourceType.DataSet or 
            AccessRuleResourceType.Map or 
            AccessRuleResourceType.TaskRecorderProject or 
            AccessRuleResourceType.TaskRecordSeries or 
            AccessRuleResourceType.BusinessProcess;
    }
}
