/*
 * Access request for one task record series, keyed by a required int set at initialization. The id
 * is reported as a string along with the TaskRecordSeries resource type.
 */
using WelveLia.Domain.Common.Entities.Share;
using WelveLia.Shared.Enums;

namespace WelveLia.Domain.TaskRecorder.Entities.Share;

public class TaskRecordSeriesAccessRequest : EntityAccessRequest
{
    public required int TaskRecordSeriesId { get; init; }
    public TaskRecordSeries TaskRecordSeries { get; init; } = null!;

    public override string EntityIdAsString => TaskRecordSeriesId.ToString();
    public override AccessRuleResourceType AccessRuleResourceType => AccessRuleResourceType.TaskRecordSeries;
}
