/*
 * Tracks process names found in activity events. Batches of events are processed, new and
 * unprocessed names are read back, names are marked processed one at a time or in bulk, and
 * processed names are cleaned up.
 */
using Hangfire;
using WelveLia.DTOs.TaskMining;
using WelveLia.HangfireAddons;
using WelveLia.InputModels.TaskRecorder;

namespace WelveLia.Services.TaskMining.Interfaces;

public interface IDetectProcessNamesService
{
    /// <summary>
    /// Hangfire's Queue attribute puts this job on the task-mining queue; ShortRetentionJob comes
    /// from WelveLia.HangfireAddons.
    /// </summary>
    [ShortRetentionJob(5)]
    [Queue("task-mining")]
    Task CleanupProcessedProcessNames(CancellationToken cancellationToken);

    Task ProcessActivityEventsBatchAsync(
        IReadOnlyCollection<CreateUserActivityRequest> events,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// batchSize defaults to 5 when the caller omits it.
    /// </summary>
    Task<NewProcessNamesDto> GetNewProcessNamesAsync(
        int batchSize = 5,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// searchKey defaults to null, and page and pageSize are required.
    /// </summary>
    Task<List<string>> GetUnprocessedProcessNamesAsync(
        int page,
        int pageSize,
        string searchKey = null,
        CancellationToken cancellationToken = default);

    Task MarkAsProcessedAsync(string processName, CancellationToken cancellationToken = default);
    Task MarkAsProcessedAsync(IReadOnlyCollection<string> processNames, CancellationToken cancellationToken = default);
}
