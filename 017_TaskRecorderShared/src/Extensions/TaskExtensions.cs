namespace TaskRecorder.Shared.Extensions;

public static class TaskExtensions
{
    /// <summary>
    /// Waits for the task off the caller's synchronization context, so a UI thread does not deadlock.
    /// </summary>
    public static T GetTaskResultSync<T>(this Task<T> task) => Task.Run(() => task).GetAwaiter().GetResult();

    public static void TaskRunSync(this Task task) => Task.Run(() => task).GetAwaiter().GetResult();
}
