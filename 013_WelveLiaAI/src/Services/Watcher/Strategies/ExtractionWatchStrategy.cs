/*
 * Answers one poll of a watched "extraction" task by reading the IngestionJob whose Id is the
 * task's ExternalTaskId and mapping its status to a WatchCheckResult. An unparseable id or a
 * missing row ends in Failed with diagnostics instead of an exception.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.Watcher.Strategies;

/// <summary>
/// Стратегия проверки фоновых задач типа «extraction».
/// Читает статус IngestionJob из PostgreSQL и возвращает WatchStatus.
/// </summary>
public sealed class ExtractionWatchStrategy(
    AiDbContext dbContext,
    ILogger<ExtractionWatchStrategy> logger) : ITaskWatchStrategy
{
    public string TaskType => "extraction";

    /// <inheritdoc />
    public async Task<WatchCheckResult> CheckAsync(WatchedTask task, CancellationToken cancellationToken)
    {
        if (!Guid.TryParse(task.ExternalTaskId, out var jobId))
        {
            return new WatchCheckResult(
                WatchStatus.Failed,
                Diagnostics: $"Невалидный ExternalTaskId: {task.ExternalTaskId}");
        }

        // The job is only read, so AsNoTracking keeps it out of the change tracker; the token
        // cancels the query.
        var job = await dbContext.IngestionJobs
            .AsNoTracking()
            .FirstOrDefaultAsync(ingestionJob => ingestionJob.Id == jobId, cancellationToken);

        if (job is null)
        {
            logger.LogWarning("IngestionJob {JobId} не найден", jobId);
            return new WatchCheckResult(
                WatchStatus.Failed,
                Diagnostics: $"IngestionJob {jobId} не найден");
        }

        // Cancelled is treated like Failed, so either ends the watch with job.Error or a default
        // message. Completed reports EventsReceived in both Summary and ResultContext: with 120
        // events, "eventsReceived" is 120 and "jobId" holds the id as a string. Any other status
        // stays InProgress and shows the current event count.
        var status = job.Status switch
        {
            IngestionStatus.Completed => new WatchCheckResult(
                WatchStatus.Completed,
                Summary: $"Извлечение данных завершено: {job.EventsReceived} событий",
                ResultContext: new Dictionary<string, object?>
                {
                    ["eventsReceived"] = job.EventsReceived,
                    ["jobId"] = jobId.ToString(),
                }),
            IngestionStatus.Failed or IngestionStatus.Cancelled => new WatchCheckResult(
                WatchStatus.Failed,
                Diagnostics: job.Error ?? "Неизвестная ошибка извлечения"),
            _ => new WatchCheckResult(
                WatchStatus.InProgress,
                $"Извлечение данных: получено {job.EventsReceived} событий"),
        };

        return status;
    }
}
