using WelveLia.AI.Services.Ingestion;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Agents.Tools;

/// <summary>Why a record was skipped; Value is the offending raw value, if any.</summary>
public sealed record RowSkipReason(string Message, string? Value = null)
{
    public static RowSkipReason EmptyValue(string column) => new($"пустое значение в колонке «{column}»");
    public static RowSkipReason BadTimestamp(string column, string? raw) => new($"нераспознанная дата в колонке «{column}»", raw);
    public static RowSkipReason Unexpected { get; } = new("запись не разобрана");
}

/// <summary>Steps shared by the CSV and Excel event-log parsers.</summary>
public static class EventLogParserHelper
{
    /// <summary>The given mapping, or the one detected from the headers (throws InvalidOperationException when required columns are missing).</summary>
    public static ColumnMapping ResolveMapping(IReadOnlyList<string> headers, ColumnMapping? mapping) =>
        mapping ?? ColumnAutoDetector.Detect(headers);

    public static ColumnIndices BuildColumnIndices(IReadOnlyList<string> headers, ColumnMapping mapping)
    {
        int Find(string? column, bool required)
        {
            if (column is null)
                return -1;
            for (var i = 0; i < headers.Count; i++)
                if (string.Equals(headers[i], column, StringComparison.OrdinalIgnoreCase))
                    return i;
            return required
                ? throw new InvalidOperationException($"Колонка «{column}» не найдена. Заголовки: [{string.Join(", ", headers)}]")
                : -1;
        }

        return new ColumnIndices(
            Find(mapping.CaseIdColumn, true), Find(mapping.ActivityColumn, true), Find(mapping.TimestampColumn, true),
            Find(mapping.EndTimestampColumn, false), Find(mapping.ResourceColumn, false));
    }

    /// <summary>The resource (key "resource") and every non-empty unmapped column, keyed by its header.</summary>
    public static Dictionary<string, string> BuildAttributes(
        Func<int, string?> valueAt, int fieldCount, IReadOnlyList<string> headers, ColumnIndices indices,
        string? resource, EventLogStringPool stringPool)
    {
        var attributes = new Dictionary<string, string>();
        if (resource is not null)
            attributes["resource"] = resource;
        for (var i = 0; i < Math.Min(fieldCount, headers.Count); i++)
        {
            if (indices.IsMapped(i))
                continue;
            var value = valueAt(i)?.Trim();
            if (!string.IsNullOrEmpty(value))
                attributes[stringPool.Intern(headers[i])] = stringPool.Intern(value);
        }
        return attributes;
    }

    /// <summary>Reads all rows into traces: cases in order of first appearance, events by time.</summary>
    public static EventLogParseResult ParseAll(EventLogRowReader rows, IProgress<ParseProgress>? progress, CancellationToken cancellationToken)
    {
        var cases = new Dictionary<string, List<ActivityEvent>>(StringComparer.Ordinal);
        var order = new List<string>();
        foreach (var row in rows.ReadRows(progress, cancellationToken))
        {
            if (!cases.TryGetValue(row.CaseId, out var events))
            {
                cases[row.CaseId] = events = [];
                order.Add(row.CaseId);
            }
            events.Add(new ActivityEvent(row.Activity, row.Timestamp, row.EndTimestamp, row.Duration, row.Attributes));
        }
        var traces = order.Select(id => new EventTrace(id, cases[id].OrderBy(e => e.Timestamp).ToList())).ToList();
        return new EventLogParseResult(traces, rows.Warnings, rows.ResolvedMapping, rows.SkippedRows);
    }
}
