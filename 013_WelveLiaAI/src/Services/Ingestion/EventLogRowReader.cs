namespace WelveLia.AI.Services.Ingestion;

/// <summary>One parsed event-log record. Attributes hold the unmapped columns and "resource".</summary>
public sealed record EventLogRow(
    string CaseId,
    string Activity,
    DateTime Timestamp,
    DateTime? EndTimestamp,
    IReadOnlyDictionary<string, string>? Attributes)
{
    public TimeSpan? Duration => EndTimestamp - Timestamp;
}

/// <summary>Column positions of the mapped roles in a record; -1 when the optional column is absent.</summary>
public sealed record ColumnIndices(int CaseId, int Activity, int Timestamp, int EndTimestamp, int Resource)
{
    public bool IsMapped(int index) =>
        index == CaseId || index == Activity || index == Timestamp || index == EndTimestamp || index == Resource;
}

/// <summary>Headers, the first records and the row count (-1 when more than were read) of a file.</summary>
public sealed record EventLogSniffResult(
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyDictionary<string, string>> PreviewRows,
    int RowCountEstimate,
    string SniffedKind);

/// <summary>Interns repeated strings (case ids, activities, attributes) up to a number of distinct values.</summary>
public sealed class EventLogStringPool(int capacity)
{
    private readonly Dictionary<string, string> _pool = new(StringComparer.Ordinal);

    public string Intern(string value)
    {
        if (_pool.TryGetValue(value, out var pooled))
            return pooled;
        if (_pool.Count < capacity)
            _pool[value] = value;
        return value;
    }
}

/// <summary>
/// Forward-only reader of a parsed event log. Rows the format reader skips (<see cref="SkipRow"/>)
/// are counted per reason and reported in <see cref="Warnings"/> once all rows are read.
/// </summary>
public abstract class EventLogRowReader : IDisposable
{
    private const int ProgressEveryRows = 10000;
    private readonly Dictionary<string, (int Count, RowSkipReasonSample Sample)> _skips = new();
    private bool _skipped;

    public abstract ColumnMapping ResolvedMapping { get; }
    public abstract IReadOnlyList<string> Headers { get; }
    protected abstract long BytesRead { get; }
    protected abstract long? RowsTotal { get; }
    public int SkippedRows { get; private set; }

    protected abstract bool MoveNext();
    protected abstract EventLogRow ParseCurrent();
    public abstract void Dispose();

    protected EventLogRow SkipRow(WelveLia.AI.Agents.Tools.RowSkipReason reason)
    {
        SkippedRows++;
        _skipped = true;
        _skips[reason.Message] = _skips.TryGetValue(reason.Message, out var s)
            ? (s.Count + 1, s.Sample)
            : (1, new RowSkipReasonSample(reason.Value));
        return null!;
    }

    public IEnumerable<EventLogRow> ReadRows(IProgress<ParseProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        long read = 0;
        while (MoveNext())
        {
            cancellationToken.ThrowIfCancellationRequested();
            read++;
            _skipped = false;
            var row = ParseCurrent();
            if (read % ProgressEveryRows == 0)
                progress?.Report(new ParseProgress(read, SkippedRows, BytesRead, RowsTotal));
            if (!_skipped)
                yield return row;
        }
        progress?.Report(new ParseProgress(read, SkippedRows, BytesRead, RowsTotal));
    }

    public IReadOnlyList<string> Warnings =>
        _skips.Select(s => $"Пропущено строк: {s.Value.Count} — {s.Key}" + (s.Value.Sample.Value is null ? "" : $" (например, «{s.Value.Sample.Value}»)")).ToList();

    private sealed record RowSkipReasonSample(string? Value);
}
