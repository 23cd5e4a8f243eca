/*
 * Carries a read-only list of UniversalRecorderProcess entities as a result.
 */
namespace WelveLia.Services.TaskMining.Markup;

public record MarkupLogResult(
    IReadOnlyList<WelveLia.Domain.TaskRecorder.Entities.UniversalRecorderProcess> FoundedProcesses);
