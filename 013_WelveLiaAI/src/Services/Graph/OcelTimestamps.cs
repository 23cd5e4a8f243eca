namespace WelveLia.AI.Services.Graph;

/// <summary>
/// Нормализация меток времени OCEL-колонок к UTC: Kind=Unspecified трактуется
/// как UTC, локальное время переводится через <c>.ToUniversalTime()</c>.
/// </summary>
internal static class OcelTimestamps
{
    /// <summary>
    /// Unspecified is relabelled, not shifted: 10:00 stays 10:00 as UTC.
    /// </summary>
    public static DateTime ReadUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Unspecified => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        _ => value.ToUniversalTime()
    };

    /// <summary>
    /// Convert.ToDateTime maps null to DateTime.MinValue.
    /// </summary>
    public static DateTime ReadUtc(object value) => ReadUtc(Convert.ToDateTime(value));
}
