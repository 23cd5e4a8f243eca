using System.Data;
using System.Globalization;
using WelveLia.TaskMining.Engine.Events;

namespace WelveLia.TaskMining.Events;

/// <summary>
/// Reads one ClickHouse event row into the Engine's <see cref="RawEvent"/>. Callers with
/// resolved <see cref="RawEventOrdinals"/> use the full overload; the record-only overload
/// resolves the ordinals itself.
/// </summary>
public static class RawEventRecord
{
    /// <summary>
    /// Resolves ordinals on every call, so inside a row loop prefer the overload that takes
    /// resolved ordinals.
    /// </summary>
    public static RawEvent Read(IDataRecord record) => Read(
        record,
        RawEventOrdinals.Resolve(record));

    /// <summary>
    /// Arguments are positional, so swapping two string columns still compiles.
    /// </summary>
    public static RawEvent Read(IDataRecord record, in RawEventOrdinals ordinals) => new(
        ReadTraceId(record, ordinals.UserTaskRecordId),
        ReadUtcTime(record, ordinals.EventTime),
        ReadText(record, ordinals.EventType),
        ReadText(record, ordinals.ProcessName),
        ReadText(record, ordinals.WindowTitle),
        ReadText(record, ordinals.ControlType),
        ReadText(record, ordinals.ControlContent),
        ReadText(record, ordinals.XPath));

    private static string ReadText(IDataRecord record, int ordinal)
    {
        if (record.IsDBNull(ordinal))
        {
            // After this, NULL and empty text cannot be told apart downstream.
            return "";
        }

        // String columns take the typed fast path; any other shape falls back to an
        // invariant-culture conversion.
        if (record.GetFieldType(ordinal) == typeof(string))
        {
            return record.GetString(ordinal);
        }

        return Convert.ToString(
            record.GetValue(ordinal), CultureInfo.InvariantCulture) ?? "";
    }

    private static DateTime ReadUtcTime(IDataRecord record, int ordinal)
    {
        // The value may arrive as a DateTimeOffset or as a DateTime; either way the
        // result is normalised to a UTC-kinded DateTime.
        var value = record.GetValue(ordinal);
        // UtcDateTime keeps the same instant whatever the offset.
        var dateTime = value is DateTimeOffset dateTimeOffset
            ? dateTimeOffset.UtcDateTime
            : Convert.ToDateTime(value, CultureInfo.InvariantCulture);

        // Unspecified values are taken as already UTC and not shifted. Local values are converted
        // using this machine's time zone.
        return dateTime.Kind switch
        {
            DateTimeKind.Utc => dateTime,
            DateTimeKind.Local => dateTime.ToUniversalTime(),
            _ => DateTime.SpecifyKind(dateTime, DateTimeKind.Utc),
        };
    }

    /// <summary>
    /// A NULL trace id throws instead of defaulting, which ends the stream.
    /// </summary>
    private static long ReadTraceId(IDataRecord record, int ordinal) =>
        Convert.ToInt64(record.GetValue(ordinal), CultureInfo.InvariantCulture);
}
