/*
 * Options for building a process graph: the view type, log ids to leave out, and the integer
 * limits ThresholdActions and EventRating.
 */
namespace WelveLia.InputModels.TaskRecorder;

using System.Collections.Generic;
using WelveLia.Domain.TaskRecorder.Enums;

public class ProcessGraphRequest
{
    public ProcessGraphViewType ViewType { get; set; }

    public IReadOnlyCollection<Guid> ExcludedLogIds { get; set; }

    public int ThresholdActions { get; set; }

    public int EventRating { get; set; }
}
