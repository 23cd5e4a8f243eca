namespace WelveLia.Domain.Common.Extensions;

/// <summary>
/// LTree extension constants.
/// </summary>
public static class LTreeConstants
{
    /// <summary>
    /// LTree GUID separator.
    /// </summary>
    public const char SEPARATOR = '.';

    /// <summary>
    /// GUID separator.
    /// </summary>
    public const char GUID_SEPARATOR = '-';

    /// <summary>
    /// LTree GUID replacement.
    /// Check LTree label requirements -> Only letters, digits, and underscore
    /// </summary>
    public const char GUID_REPLACEMENT = '_';

    /// <summary>
    /// RowId (GUID) length.
    /// </summary>
    public const int GUID_LENGTH = 36;

    /// <summary>
    /// Marks an escaped byte in a row value. GUID labels use single underscores, so they never
    /// contain it.
    /// </summary>
    public const string ROW_ID_ESCAPE_PREFIX = "__";
}
