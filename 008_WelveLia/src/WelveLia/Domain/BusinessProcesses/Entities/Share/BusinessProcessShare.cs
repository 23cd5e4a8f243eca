/*
 * A share record for a business process: it gives the base share the process id as text and
 * reports the BusinessProcess resource type.
 */
using WelveLia.Domain.Common.Entities.Share;

using WelveLia.Shared.Enums;

namespace WelveLia.Domain.BusinessProcesses.Entities.Share;

public class BusinessProcessShare : EntityShare
{
    public required Guid BusinessProcessId { get; init; }

    public override string EntityIdAsString => BusinessProcessId.ToString();

    public override AccessRuleResourceType AccessRuleResourceType => AccessRuleResourceType.BusinessProcess;
}
