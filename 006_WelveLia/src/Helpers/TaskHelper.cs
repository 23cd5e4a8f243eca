/*
 * Extension methods that block until a task finishes and rethrow its exception without wrapping
 * it.
 */
namespace WelveLia.Helpers;

public static class TaskHelper
{
    public static T GetSynchronousResult<T>(this Task<T> task)
    {
        return task.GetAwaiter().GetResult();
    }

    public static void GetSynchronousResult(this Task task)
    {
        task.GetAwaiter().GetResult();
    }
}
