using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.AI.Persistence;

namespace WelveLia.AI.Services.Watcher;

/// <summary>Polling of watched tasks (section TaskWatcher).</summary>
public sealed class TaskWatcherOptions
{
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(5);
    public TimeSpan RecheckInterval { get; set; } = TimeSpan.FromSeconds(15);
    public TimeSpan ClaimDuration { get; set; } = TimeSpan.FromMinutes(1);
    public int BatchSize { get; set; } = 20;
}

/// <summary>
/// Slow path of the watcher: claims due active watched tasks, asks the strategy of their task type,
/// and on a terminal result marks them and resumes the agent (as <see cref="WatchResolver"/> does on the fast path).
/// </summary>
public sealed class TaskWatcherService(
    IServiceScopeFactory scopeFactory,
    IOptions<TaskWatcherOptions> options,
    ILogger<TaskWatcherService> logger) : BackgroundService
{
    readonly string instanceId = $"{Environment.MachineName}:{Guid.NewGuid():N}";

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(options.Value.PollInterval);
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try { await CheckDueAsync(DateTime.UtcNow, stoppingToken); }
            catch (DbUpdateConcurrencyException) { } // another instance claimed the batch first
            catch (Exception ex) when (ex is not OperationCanceledException) { logger.LogError(ex, "TaskWatcher: check failed"); }
        }
    }

    /// <summary>Checks the due tasks once and returns how many reached a terminal status.</summary>
    public async Task<int> CheckDueAsync(DateTime nowUtc, CancellationToken cancellationToken)
    {
        var settings = options.Value;
        await using var scope = scopeFactory.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<AiDbContext>();
        var strategies = scope.ServiceProvider.GetServices<ITaskWatchStrategy>().ToList();

        var due = await db.WatchedTasks
            .Where(task => task.Status == "active" && task.NextCheckAt <= nowUtc
                && (task.ClaimedUntil == null || task.ClaimedUntil < nowUtc))
            .OrderBy(task => task.NextCheckAt).Take(settings.BatchSize).ToListAsync(cancellationToken);
        if (due.Count == 0) return 0;
        foreach (var task in due) { task.ClaimedBy = instanceId; task.ClaimedUntil = nowUtc + settings.ClaimDuration; }
        await db.SaveChangesAsync(cancellationToken);

        var finished = 0;
        foreach (var task in due)
        {
            var strategy = strategies.FirstOrDefault(item => item.TaskType == task.TaskType);
            var result = strategy is null ? null : await strategy.CheckAsync(task, cancellationToken);
            task.ClaimedBy = null;
            task.ClaimedUntil = null;
            if (result is null || result.Status == WatchStatus.InProgress)
            {
                task.NextCheckAt = nowUtc + settings.RecheckInterval;
                await db.SaveChangesAsync(cancellationToken);
                continue;
            }

            var outcome = result.Status == WatchStatus.Completed ? "completed" : "failed";
            task.Status = outcome;
            task.CompletedAt = nowUtc;
            await db.SaveChangesAsync(cancellationToken);
            await scope.ServiceProvider.GetRequiredService<AgentResumeService>().ResumeAsync(task, new WatchTerminalEvent(task.Id, task.ConversationId, task.TaskType, outcome,
                result.Diagnostics, result.ResultContext?.ToDictionary(pair => pair.Key, pair => pair.Value)), cancellationToken);
            finished++;
        }
        return finished;
    }
}
