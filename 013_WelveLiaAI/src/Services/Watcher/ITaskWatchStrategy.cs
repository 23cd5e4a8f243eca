/*
 * Checks a watched task for one task type, identified by its TaskType string.
 */
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.Watcher;

public interface ITaskWatchStrategy
{
    string TaskType { get; }
    Task<WatchCheckResult> CheckAsync(WatchedTask task, CancellationToken cancellationToken);
}
