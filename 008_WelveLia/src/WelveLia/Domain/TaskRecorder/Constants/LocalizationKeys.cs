namespace WelveLia.Domain.TaskRecorder.Constants;

/// <summary>
/// Keys of the task-recorder messages looked up through the string localizer.
/// </summary>
public static class LocalizationKeys
{
    public const string ActionCatalogNotSet = nameof(ActionCatalogNotSet);
    public const string LogNoEvents = nameof(LogNoEvents);
    public const string CatalogNameDuplicates = nameof(CatalogNameDuplicates);
}
