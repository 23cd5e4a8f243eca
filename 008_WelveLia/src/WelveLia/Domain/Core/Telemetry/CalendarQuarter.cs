using System.Diagnostics.CodeAnalysis;

namespace WelveLia.Domain.Core.Telemetry;

/// <summary>
/// Represents a calendar year and quarter (Q1-Q4) in server local time.
/// </summary>
public readonly struct CalendarQuarter
{
    /// <summary>
    /// A quarter starts in month (Quarter - 1) * 3 + 1, so Q3 starts in month 7. End adds three
    /// months and steps back one tick.
    /// </summary>
    private const int MonthsInQuarter = 3;

    public CalendarQuarter()
    {
        // A defaulted value (0, 0) makes Start throw, because quarter 0 gives month -2.
        Year = 0;
        Quarter = 0;
    }

    /// <summary>
    /// Gregorian calendar year.
    /// </summary>
    public required int Year { get; init; }

    /// <summary>
    /// Quarter number from 1 to 4.
    /// </summary>
    public required int Quarter { get; init; }

    /// <summary>
    /// There is no range check: quarter 5 is accepted here, but Start then throws for month 13.
    /// </summary>
    [SetsRequiredMembers]
    public CalendarQuarter(int year, int quarter) : this()
    {
        Year = year;
        Quarter = quarter;
    }

    /// <summary>
    /// Gets the first local timestamp covered by the quarter.
    /// </summary>
    public DateTime Start => new(Year, (Quarter - 1) * MonthsInQuarter + 1, 1, 0, 0, 0, DateTimeKind.Local);

    /// <summary>
    /// Gets the last tick covered by the quarter.
    /// </summary>
    public DateTime End => Start.AddMonths(MonthsInQuarter).AddTicks(-1);

    /// <summary>
    /// Gets the archive file name for the quarter.
    /// </summary>
    public string ArchiveFileName => $"metrics_{Year}_Q{Quarter}.zip";

    /// <summary>
    /// Creates a quarter from a date.
    /// </summary>
    /// <param name="date">Date included in the quarter.</param>
    /// <returns>Calendar quarter containing the date.</returns>
    public static CalendarQuarter FromDate(DateTime date)
    {
        // Integer division maps months 1-3 to Q1 and 4-6 to Q2; month 8 gives 7 / 3 + 1 = 3. The
        // date's Kind is not checked.
        return new CalendarQuarter(date.Year, (date.Month - 1) / MonthsInQuarter + 1);
    }

    /// <inheritdoc />
    public override string ToString() => $"{Year} Q{Quarter}";
}
