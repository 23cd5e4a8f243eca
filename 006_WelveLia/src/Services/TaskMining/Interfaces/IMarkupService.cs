/*
 * Runs markup over all universal logs of a project or over a single universal log.
 */
namespace WelveLia.Services.TaskMining.Interfaces;

public interface IMarkupService
{
    Task MarkupUniversalLogs(Guid projectId, CancellationToken ct);

    Task MarkupUniversalLog(Guid universalLogId, CancellationToken ct);
}
