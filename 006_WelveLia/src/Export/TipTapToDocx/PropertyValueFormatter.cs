/*
 * Turns a raw property value into display text for the Word export, chosen by its display type:
 * percent values gain a trailing percent sign, time-box values become days, hours, minutes and
 * seconds, and check-box values become the given true/false labels. A value with no type, another
 * editor or an unparsable value is returned unchanged.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace WelveLia.Export.TipTapToDocx;

public static class PropertyValueFormatter
{
    private const long SecondsPerDay = 86400;
    private const long SecondsPerHour = 3600;
    private const long SecondsPerMinute = 60;

    public static string Format(string rawValue, PropertyDisplayType? type, BooleanLabels boolean, DurationUnits units)
    {
        if (type is not { } displayType)
        {
            return rawValue;
        }

        // The percent format is checked before the editor type, so it wins even for a time-box or
        // check-box editor; the match is case-sensitive.
        if (string.Equals(displayType.Format, "percent", StringComparison.Ordinal))
        {
            return FormatPercent(rawValue);
        }

        return displayType.EditorType switch
        {
            "dxTimeBox" => FormatDurationSeconds(rawValue, units),
            "dxCheckBox" => FormatBoolean(rawValue, boolean),
            _ => rawValue,
        };
    }

    private static string FormatPercent(string rawValue)
    {
        return rawValue.EndsWith("%", StringComparison.Ordinal)
            ? rawValue
            : $"{rawValue}%";
    }

    private static string FormatDurationSeconds(string rawValue, DurationUnits units)
    {
        // Only a non-negative whole number of seconds is expanded; decimals, negatives and text
        // fall back to the raw string.
        if (!long.TryParse(rawValue, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var totalSeconds)
            || totalSeconds < 0)
        {
            return rawValue;
        }

        // Example: 90061 seconds gives 1 day, 3661 % 3600 leaves 1 hour, 61 / 60 gives 1 minute
        // and 1 second, printed as 001, 01, 01, 01 with each unit suffix.
        var days = totalSeconds / SecondsPerDay;
        var hours = (totalSeconds % SecondsPerDay) / SecondsPerHour;
        var minutes = (totalSeconds % SecondsPerHour) / SecondsPerMinute;
        var seconds = totalSeconds % SecondsPerMinute;

        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{days:D3}{units.Day} {hours:D2}{units.Hour} {minutes:D2}{units.Minute} {seconds:D2}{units.Second}");
    }

    private static string FormatBoolean(string rawValue, BooleanLabels boolean)
    {
        // bool.TryParse ignores case and surrounding whitespace, so "TRUE" maps to the true label.
        return !bool.TryParse(rawValue, out var value)
            ? rawValue
            : value
                ? boolean.True
                : boolean.False;
    }
}

public sealed record TemplatePageSetup(
    PageMargin Margin,
    string DefaultOrientation,
    uint? PageWidth,
    uint? PageHeight,
    bool DifferentFirstPage,
    IReadOnlyList<HeaderFooterRef> Headers,
    IReadOnlyList<HeaderFooterRef> Footers);

public sealed record HeaderFooterRef(HeaderFooterValues Type, string RelationshipId);
