/*
 * State of a watched task: still in progress, completed or failed.
 */
namespace WelveLia.AI.Services.Watcher;

public enum WatchStatus
{
    InProgress,
    Completed,
    Failed
}
