/*
 * Holds table names as string constants; Projection is a static field whose value is "Projection".
 */
namespace WelveLia.Infrastructure.Persistence.Configuration;

public static class ClickhouseTable
{
    public const string ACTIVITY_EVENTS = "ActivityEvents";
    public const string USER_EVENTS = "UserEvents";
    public const string TASK_RECORDERS = "TaskRecorders";
    public static string Projection = nameof(Projection);
}
