/*
 * Share of one task recorder project: the required project Guid, set once, is exposed as a string
 * along with the TaskRecorderProject resource type.
 */
using WelveLia.Domain.Common.Entities.Share;
using WelveLia.Shared.Enums;

namespace WelveLia.Domain.TaskRecorder.Entities.Share;

public class TaskRecorderProjectShare : EntityShare
{
    public required Guid TaskRecorderProjectId { get; init; }
    public TaskRecorderProject TaskRecorderProject { get; init; } = null!;

    public override string EntityIdAsString => TaskRecorderProjectId.ToString();
    public override AccessRuleResourceType AccessRuleResourceType => AccessRuleResourceType.TaskRecorderProject;
}
