namespace WelveLia.Shared.Constants;

/// <summary>
/// Values are keys such as AccessDenied, which matches StatusOperation.AccessDenied by name only.
/// </summary>
public static class ResourceNames
{
    /// <summary>
    /// Отказ в доступе (общий).
    /// </summary>
    public const string ACCESS_DENIED = "AccessDenied";

    public const string TaskRecorderLog = "TaskRecorderLog";
}
