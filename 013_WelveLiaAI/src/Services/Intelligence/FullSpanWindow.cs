using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Intelligence;

public static class FullSpanWindow
{
    public const PeriodScopeMode Mode = PeriodScopeMode.FullSpan;

    /// <summary>The one lens the full-span graph is built for.</summary>
    public const string DataSensitivePivot = "Case";

    /// <summary>
    /// Start of the full span is the Unix epoch in UTC.
    /// </summary>
    public static DateTime FromUtc => new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Next UTC midnight, so all of today falls inside.
    /// </summary>
    public static DateTime ToUtc() => DateTime.UtcNow.Date.AddDays(1);
}
