/*
 * Specializes the shared AI hypothesis entity for one task recorder project, whose Guid is
 * required at creation.
 */
using WelveLia.Domain.Common.Entities.Hypothesis;
using WelveLia.Domain.TaskRecorder.Entities;

namespace WelveLia.Domain.TaskMining.Entities;

public class TaskMiningHypothesis : EntityAiHypothesis
{
    public required Guid TaskRecorderProjectId { get; set; }
    public TaskRecorderProject TaskRecorderProject { get; set; } = null!;
}
