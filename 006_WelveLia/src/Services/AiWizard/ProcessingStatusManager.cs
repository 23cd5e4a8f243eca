/*
 * Keeps AI wizard job statuses in a cache under a key per job, plus a per-user pointer to that
 * user's current pending or processing job, with both entries expiring 24 hours after their last
 * write. Each update method reads the cached status, changes it and writes it back through
 * SetStatusAsync, so a job must first be saved with SetStatusAsync before the progress or
 * final-state calls have any effect. Marking a job completed, failed or cancelled also drops the
 * user pointer. GetActiveJobForUserAsync removes a pointer itself when the job's status is gone or
 * already final.
 */
using WelveLia.Application.Common.Caching;
using WelveLia.Application.DTOs.AiWizard;

namespace WelveLia.Services.AiWizard;

/// <summary>
/// Управление статусами обработки AI Wizard в кеше
/// </summary>
public class ProcessingStatusManager(
    ICacheService cacheService,
    ILogger<ProcessingStatusManager> logger)
    : IProcessingStatusManager
{
    /// <summary>
    /// Keys are the prefix plus the id as given, e.g. job "abc" is stored under
    /// "ai-wizard:job-status:abc".
    /// </summary>
    private const string JobStatusKeyPrefix = "ai-wizard:job-status:";
    private const string UserActiveJobKeyPrefix = "ai-wizard:user-active-job:";
    /// <summary>
    /// Used for both key kinds on every write, so a job that keeps reporting progress stays cached,
    /// while one untouched for 24 hours drops out.
    /// </summary>
    private static readonly TimeSpan StatusCacheExpiration = TimeSpan.FromHours(24);

    /// <summary>
    /// Сохранить статус задачи в кеш
    /// </summary>
    public async Task SetStatusAsync(string jobId, ProcessingStatusDto status, CancellationToken ct = default)
    {
        var key = GetJobStatusKey(jobId);
        await cacheService.SetAsync(key, status, StatusCacheExpiration, ct);
        
        // Если задача активна, сохраняем связь пользователь -> задача
        if (status.Status is ProcessingStatus.Pending or ProcessingStatus.Processing)
        {
            // Only pending or processing writes set the pointer; a write with a final status
            // leaves an existing pointer alone, which is why the Mark methods remove it
            // themselves.
            var userId = GetUserIdFromStatus(status);
            var userKey = GetUserActiveJobKey(userId);
            // There is one pointer per user, holding only the job id, so saving another active job
            // for the same user replaces the earlier one.
            await cacheService.SetAsync(userKey, jobId, StatusCacheExpiration, ct);
        }
        
        logger.LogDebug("Status saved for job {JobId}: {Status}", jobId, status.Status);
    }

    /// <summary>
    /// Получить статус задачи из кеша
    /// </summary>
    public async Task<ProcessingStatusDto?> GetStatusAsync(string jobId, CancellationToken ct = default)
    {
        var key = GetJobStatusKey(jobId);
        var status = await cacheService.GetAsync<ProcessingStatusDto>(key, ct);
        return status;
    }

    /// <summary>
    /// Получить активную задачу для пользователя
    /// </summary>
    public async Task<ProcessingStatusDto?> GetActiveJobForUserAsync(Guid userId, CancellationToken ct = default)
    {
        var userKey = GetUserActiveJobKey(userId);
        var jobId = await cacheService.GetAsync<string>(userKey, ct);
        
        // No pointer, or an expired one, means the user has no active job.
        if (string.IsNullOrEmpty(jobId))
        {
            return null;
        }
        
        // The pointer can outlive its status, e.g. after RemoveStatusAsync, which deletes only the
        // job entry.
        var status = await GetStatusAsync(jobId, ct);
        
        // Проверяем, что задача все еще активна
        if (status is null || 
            status.Status is ProcessingStatus.Completed or ProcessingStatus.Failed or ProcessingStatus.Cancelled)
        {
            // Очищаем устаревшую ссылку
            await cacheService.RemoveAsync(userKey, ct);
            // The stale pointer is already removed at this point, so the next call takes the fast
            // null path.
            return null;
        }
        
        return status;
    }

    /// <summary>
    /// Удалить статус задачи
    /// </summary>
    public async Task RemoveStatusAsync(string jobId, CancellationToken ct = default)
    {
        var key = GetJobStatusKey(jobId);
        // The user pointer is left in place; GetActiveJobForUserAsync clears it later when it
        // finds this status missing.
        await cacheService.RemoveAsync(key, ct);
        
        logger.LogDebug("Status removed for job {JobId}", jobId);
    }

    /// <summary>
    /// Обновить прогресс выполнения
    /// </summary>
    public async Task UpdateProgressAsync(
        string jobId, 
        int progress, 
        ProcessingProgressDto currentProgress, 
        CancellationToken ct = default)
    {
        // A missing status is not recreated; the update is skipped with a warning.
        var status = await GetStatusAsync(jobId, ct);
        
        if (status is null)
        {
            logger.LogWarning("Cannot update progress for job {JobId}: status not found", jobId);
            return;
        }
        
        status.Progress = progress;
        status.CurrentProgress = currentProgress;
        // Processed files follow the current file number, falling back to 0 when it is null;
        // progress is stored without any range check.
        status.ProcessedFiles = currentProgress.CurrentFileNumber ?? 0;
        
        // Writing back resets the 24-hour expiry and, while the job is still pending or
        // processing, also rewrites the user pointer.
        await SetStatusAsync(jobId, status, ct);
    }

    /// <summary>
    /// Отметить задачу как завершенную
    /// </summary>
    public async Task MarkAsCompletedAsync(string jobId, ProcessingResultDto result, CancellationToken ct = default)
    {
        var status = await GetStatusAsync(jobId, ct);
        
        if (status is null)
        {
            logger.LogWarning("Cannot mark job {JobId} as completed: status not found", jobId);
            return;
        }
        
        status.Status = ProcessingStatus.Completed;
        // Progress is forced to 100 whatever value was last reported.
        status.Progress = 100;
        status.CompletedAt = DateTime.UtcNow;
        status.Result = result;
        
        // Saved with the final status first, so SetStatusAsync does not set the pointer again
        // before it is removed below.
        await SetStatusAsync(jobId, status, ct);
        
        // Очищаем ссылку пользователя
        var userId = GetUserIdFromStatus(status);
        var userKey = GetUserActiveJobKey(userId);
        // The key depends only on the user, so this clears the pointer whatever job id it
        // currently holds.
        await cacheService.RemoveAsync(userKey, ct);
        
        logger.LogInformation("Job {JobId} marked as completed", jobId);
    }

    /// <summary>
    /// Отметить задачу как неудачную
    /// </summary>
    public async Task MarkAsFailedAsync(string jobId, string errorMessage, CancellationToken ct = default)
    {
        var status = await GetStatusAsync(jobId, ct);
        
        if (status is null)
        {
            logger.LogWarning("Cannot mark job {JobId} as failed: status not found", jobId);
            return;
        }
        
        status.Status = ProcessingStatus.Failed;
        // Progress keeps its last reported value, unlike on completion.
        status.ErrorMessage = errorMessage;
        status.CompletedAt = DateTime.UtcNow;
        
        await SetStatusAsync(jobId, status, ct);
        
        // Очищаем ссылку пользователя
        var userId = GetUserIdFromStatus(status);
        var userKey = GetUserActiveJobKey(userId);
        await cacheService.RemoveAsync(userKey, ct);
        
        logger.LogInformation("Job {JobId} marked as failed: {Error}", jobId, errorMessage);
    }

    /// <summary>
    /// Отметить задачу как отмененную
    /// </summary>
    public async Task MarkAsCancelledAsync(string jobId, CancellationToken ct = default)
    {
        var status = await GetStatusAsync(jobId, ct);
        
        if (status is null)
        {
            logger.LogWarning("Cannot mark job {JobId} as cancelled: status not found", jobId);
            return;
        }
        
        status.Status = ProcessingStatus.Cancelled;
        // Neither a result nor an error message is set for cancelled jobs.
        status.CompletedAt = DateTime.UtcNow;
        
        await SetStatusAsync(jobId, status, ct);
        
        // Очищаем ссылку пользователя
        var userId = GetUserIdFromStatus(status);
        var userKey = GetUserActiveJobKey(userId);
        await cacheService.RemoveAsync(userKey, ct);
        
        logger.LogInformation("Job {JobId} marked as cancelled", jobId);
    }

    #region Helper Methods

    private static string GetJobStatusKey(string jobId) => $"{JobStatusKeyPrefix}{jobId}";
    private static string GetUserActiveJobKey(Guid userId) => $"{UserActiveJobKeyPrefix}{userId}";
    
    /// <summary>
    /// The user id is read from the stored status, not passed in by callers.
    /// </summary>
    private static Guid GetUserIdFromStatus(ProcessingStatusDto status) => status.UserId;

    #endregion
}
