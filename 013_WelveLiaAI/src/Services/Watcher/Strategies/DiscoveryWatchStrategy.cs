/*
 * Answers one poll of a watched "discovery" task: it parses ExternalTaskId as a Guid, looks the
 * context up in the injected store and maps the pipeline status to a WatchCheckResult. A bad id or
 * a missing context returns Failed with diagnostics instead of throwing, so the watch ends rather
 * than retrying. The work is synchronous and is wrapped in Task.FromResult to fit the async
 * interface; the cancellation token is not consulted.
 */
using Microsoft.Extensions.Logging;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Discovery;

namespace WelveLia.AI.Services.Watcher.Strategies;

/// <summary>
/// Стратегия проверки фоновых задач типа «discovery».
/// Читает DiscoveryContext из DiscoveryContextStore (in-memory) и маппит pipeline-статус в WatchStatus.
/// </summary>
public sealed class DiscoveryWatchStrategy(
    IDiscoveryContextStore contextStore,
    ILogger<DiscoveryWatchStrategy> logger) : ITaskWatchStrategy
{
    public string TaskType => "discovery";

    /// <inheritdoc />
    public Task<WatchCheckResult> CheckAsync(WatchedTask task, CancellationToken cancellationToken)
    {
        // A non-Guid id can never match a context, so it is reported as Failed at once.
        if (!Guid.TryParse(task.ExternalTaskId, out var contextId))
        {
            return Task.FromResult(new WatchCheckResult(
                WatchStatus.Failed,
                Diagnostics: $"Невалидный ExternalTaskId: {task.ExternalTaskId}"));
        }

        var context = contextStore.Get(contextId);
        if (context is null)
        {
            logger.LogWarning("Discovery context {ContextId} не найден в store", contextId);
            return Task.FromResult(new WatchCheckResult(
                WatchStatus.Failed,
                Diagnostics: $"Discovery контекст {contextId} не найден"));
        }

        // Only Completed and Failed are terminal. Every other status yields InProgress with the
        // status name in the message, so polling continues. Completed returns contextId as a
        // string in ResultContext.
        var status = context.Status switch
        {
            DiscoveryStatus.Completed => new WatchCheckResult(
                WatchStatus.Completed,
                Summary: "Discovery pipeline завершён",
                ResultContext: new Dictionary<string, object?> { ["contextId"] = contextId.ToString() }),
            DiscoveryStatus.Failed => new WatchCheckResult(
                WatchStatus.Failed,
                Diagnostics: context.Error ?? "Discovery pipeline упал"),
            _ => new WatchCheckResult(WatchStatus.InProgress, $"Discovery: {context.Status}"),
        };

        return Task.FromResult(status);
    }
}
