/*
 * Access request for one task recorder project, keyed by a required Guid set at initialization.
 * The Guid is reported as a string along with the TaskRecorderProject resource type.
 */
using WelveLia.Domain.Common.Entities.Share;
using WelveLia.Shared.Enums;

namespace WelveLia.Domain.TaskRecorder.Entities.Share;

public class TaskRecorderProjectAccessRequest : EntityAccessRequest
{
    public required Guid TaskRecorderProjectId { get; init; }
    public TaskRecorderProject TaskRecorderProject { get; init; } = null!;

    public override string EntityIdAsString => TaskRecorderProjectId.ToString();
    public override AccessRuleResourceType AccessRuleResourceType => AccessRuleResourceType.TaskRecorderProject;
}
