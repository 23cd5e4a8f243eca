namespace WelveLia.Shared.Constants;

/// <summary>
/// The value is a const string, so consumers must be recompiled after it changes.
/// </summary>
public static class ObjectSourceConstants
{
    /// <summary>
    /// Название ресурса в аудите.
    /// </summary>
    public const string AuditResource = "ObjectSource";
}
