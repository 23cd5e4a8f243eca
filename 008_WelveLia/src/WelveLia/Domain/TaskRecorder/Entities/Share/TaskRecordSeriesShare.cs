/*
 * Share of one task record series: the required int id, set once, is exposed as a string along
 * with the TaskRecordSeries resource type.
 */
using WelveLia.Domain.Common.Entities.Share;
using WelveLia.Shared.Enums;

namespace WelveLia.Domain.TaskRecorder.Entities.Share;

public class TaskRecordSeriesShare : EntityShare
{
    public required int TaskRecordSeriesId { get; init; }
    public TaskRecordSeries TaskRecordSeries { get; init; } = null!;

    public override string EntityIdAsString => TaskRecordSeriesId.ToString();
    public override AccessRuleResourceType AccessRuleResourceType => AccessRuleResourceType.TaskRecordSeries;
}
