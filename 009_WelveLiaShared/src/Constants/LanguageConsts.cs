namespace WelveLia.Shared.Constants;

/// <summary>
/// Localization keys of the task-marking job notifications.
/// </summary>
public static class LanguageConsts
{
    public const string ErrorExecuteMarkingTaskTitle = "ErrorExecuteMarkingTaskTitle";
    public const string ErrorExecuteMarkingTaskDescription = "ErrorExecuteMarkingTaskDescription";
    public const string SuccessExecuteMarkingTaskTitle = "SuccessExecuteMarkingTaskTitle";
    public const string SuccessExecuteMarkingTaskDescription = "SuccessExecuteMarkingTaskDescription";
}

/// <summary>
/// Keys of the shared localization resource.
/// </summary>
public static class SharedResourceConsts
{
    public const string TaskMinningLogNotFoundException = "TaskMinningLogNotFoundException";
}
