namespace TaskRecorder.Shared.Constants;

public static class TaskRecorderPaths
{
    /// <summary>
    /// Log folder under the user's local application data.
    /// </summary>
    public static string Logs { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaskRecorder", "Logs");
}
