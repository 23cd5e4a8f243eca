using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.Watcher;

/// <summary>
/// Точка входа для явных триггеров наблюдения (fast path).
/// Поиск WatchedTask → перевод терминальный статус → AgentResumeService.
/// </summary>
public sealed class WatchResolver(
    AiDbContext dbContext,
    AgentResumeService resumeService,
    ILogger<WatchResolver> logger)
{
    /// <summary>
    /// Уведомляет наблюдателя о завершении фоновой задачи (быстрый путь).
    /// Находит активный WatchedTask по (TaskType, ExternalTaskId),
    /// переводит в терминальный статус и вызывает AgentResumeService.
    /// </summary>
    public async Task NotifyTaskCompletedAsync(
        string taskType,
        string externalTaskId,
        string outcome,
        string? errorMessage,
        Dictionary<string, object?>? resultContext,
        CancellationToken cancellationToken)
    {
        var watchedTask = await dbContext.WatchedTasks
            .FirstOrDefaultAsync(task =>
                task.TaskType == taskType
                && task.ExternalTaskId == externalTaskId
                && task.Status == "active",
                cancellationToken);

        // No active record means there is nothing to resume. The task was never watched or is
        // already terminal, so a repeated notification does nothing.
        if (watchedTask is null)
        {
            logger.LogDebug("WatchResolver: нет активной watched task для {TaskType}/{ExternalTaskId}",
                taskType, externalTaskId);
            return;
        }

        // Any outcome other than exactly "completed" (case-sensitive) is stored as failed. The
        // event still carries the outcome string as passed in.
        watchedTask.Status = outcome == "completed" ? "completed" : "failed";
        watchedTask.CompletedAt = DateTime.UtcNow;
        // The terminal status is saved before resuming. If ResumeAsync throws, the record stays
        // terminal and a repeat of the notification finds nothing active.
        await dbContext.SaveChangesAsync(cancellationToken);

        var watchEvent = new WatchTerminalEvent(
            watchedTask.Id,
            watchedTask.ConversationId,
            taskType,
            outcome,
            errorMessage,
            resultContext);

        await resumeService.ResumeAsync(watchedTask, watchEvent, cancellationToken);

        logger.LogInformation("WatchResolver: fast path — {TaskType}/{ExternalTaskId} → {Outcome}",
            taskType, externalTaskId, outcome);
    }
}
