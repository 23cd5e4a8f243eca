using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.Watcher;

/// <summary>
/// Атомарная регистрация WatchedTask-записей в БД.
/// Используется <c>RegisterWatchTool</c> при создании отслеживания фоновой задачи.
/// </summary>
public sealed class WatchRegistrar(
    AiDbContext dbContext,
    ILogger<WatchRegistrar> logger)
{
    /// <summary>
    /// Регистрирует новый WatchedTask для указанного разговора, если для пары (TaskType, ExternalTaskId)
    /// ещё нет активного WatchedTask. Возвращает созданный или существующий.
    /// </summary>
    public async Task<WatchedTask> RegisterAsync(WatchRegistrationRequest request, CancellationToken cancellationToken)
    {
        // Проверяем, нет ли уже активного WatchedTask для этой задачи
        var existing = await dbContext.WatchedTasks
            .FirstOrDefaultAsync(task =>
                task.TaskType == request.TaskType
                && task.ExternalTaskId == request.ExternalTaskId
                && task.Status == "active",
                cancellationToken);

        // Registration is idempotent: a repeat request for the same TaskType/ExternalTaskId
        // returns the first active record. The lookup ignores ConversationId and UserId, so the
        // returned record may belong to another conversation.
        if (existing is not null)
        {
            logger.LogInformation("WatchedTask уже существует: {TaskId} для {TaskType}/{ExternalTaskId}",
                existing.Id, request.TaskType, request.ExternalTaskId);
            return existing;
        }

        // One timestamp feeds both fields, so the first check always falls exactly 5 seconds after
        // CreatedAt (created at T, first check at T+5s).
        var now = DateTime.UtcNow;
        var watchedTask = new WatchedTask
        {
            Id = Guid.NewGuid(),
            ConversationId = request.ConversationId,
            TaskType = request.TaskType,
            ExternalTaskId = request.ExternalTaskId,
            Status = "active",
            NextCheckAt = now.AddSeconds(5),
            CreatedAt = now,
            UserId = request.UserId,
            PageId = request.PageId,
            DiscoveryContextId = request.DiscoveryContextId,
        };

        dbContext.WatchedTasks.Add(watchedTask);
        await dbContext.SaveChangesAsync(cancellationToken);

        logger.LogInformation("WatchedTask создан: {TaskId} для {TaskType}/{ExternalTaskId}",
            watchedTask.Id, request.TaskType, request.ExternalTaskId);

        return watchedTask;
    }
}
