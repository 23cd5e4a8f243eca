/*
 * Reads delimited-text event logs and turns each data row into an event record or a skip reason.
 * The field separator is chosen first by peeking at the header line of a seekable stream and
 * rewinding it. Then the first record is read as headers, resolved against the caller's column
 * mapping into column indices, and handed to a row reader that yields one row per step. Parse
 * drains that reader into a single result, while Sniff reads only the headers and a bounded sample
 * of raw rows for preview.
 */
using NReco.Csv;
using WelveLia.AI.Agents.Tools;
using WelveLia.Application.Common;

namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// CSV parser. Delimiter is auto-detected from the header line (comma / semicolon /
/// tab / pipe). NReco.Csv is backed by a forward-only reader, so rows are streamed
/// one at a time — see <see cref="Parse"/>.
/// </summary>
public sealed class EventLogCsvParser : IEventLogParser
{
    private const string DefaultDelimiter = ",";
    private static readonly char[] CandidateDelimiters = [',', ';', '\t', '|'];

    public EventLogRowReader OpenRows(Stream stream, ColumnMapping? mapping = null)
    {
        var delimiter = DetectDelimiter(stream);
        // leaveOpen keeps the caller's stream alive when this reader is disposed, so the caller
        // still owns and closes the stream.
        var streamReader = new StreamReader(stream, leaveOpen: true);
        try
        {
            var csvReader = new NReco.Csv.CsvReader(streamReader, delimiter);
            // The first CSV record is taken as the header row, so a file with no records at all
            // cannot be mapped.
            if (!csvReader.Read())
                throw new InvalidOperationException("CSV-файл пуст или не содержит заголовков");

            var headers = ReadHeaders(csvReader);
            var resolvedMapping = EventLogParserHelper.ResolveMapping(headers, mapping);
            var columnIndices = EventLogParserHelper.BuildColumnIndices(headers, resolvedMapping);
            return new CsvRowReader(stream, streamReader, csvReader, headers, resolvedMapping, columnIndices);
        }
        catch
        {
            // On success the StreamReader passes to CsvRowReader, which disposes it; it is
            // disposed here only when setup fails.
            streamReader.Dispose();
            throw;
        }
    }

    public EventLogParseResult Parse(Stream stream, ColumnMapping? mapping = null,
        IProgress<ParseProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // The using disposes the row reader after ParseAll returns or throws, including on
        // cancellation.
        using var rows = OpenRows(stream, mapping);
        return EventLogParserHelper.ParseAll(rows, progress, cancellationToken);
    }

    public EventLogSniffResult Sniff(Stream stream, int maxRows = 100)
    {
        var delimiter = DetectDelimiter(stream);
        using var reader = new StreamReader(stream, leaveOpen: true);
        var csvReader = new NReco.Csv.CsvReader(reader, delimiter);

        if (!csvReader.Read())
            return new EventLogSniffResult(Array.Empty<string>(), Array.Empty<IReadOnlyDictionary<string, string>>(), 0, "csv");

        var headers = ReadHeaders(csvReader);

        // Capacity is capped at 100 so a large maxRows does not preallocate a large list before
        // any row is read.
        var rows = new List<IReadOnlyDictionary<string, string>>(Math.Min(maxRows, 100));
        while (rows.Count < maxRows && csvReader.Read())
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            // Bounded by both header count and field count: a short row leaves its missing columns
            // out of the dictionary, and extra fields beyond the headers are dropped.
            for (var i = 0; i < headers.Count && i < csvReader.FieldsCount; i++)
                values[headers[i]] = csvReader[i] ?? string.Empty;
            rows.Add(values);
        }

        // Fewer than maxRows rows read means the sample is the whole file; otherwise -1 marks an
        // unknown total. With maxRows 100, a file of 40 data rows gives 40, and one of 100 or more
        // gives -1.
        var rowCountEstimate = rows.Count < maxRows ? rows.Count : -1;
        return new EventLogSniffResult(headers, rows, rowCountEstimate, "csv");
    }

    /// <summary>
    /// Picks the field separator that appears most often in the header line.
    /// NReco.Csv has no auto-detection, so we count outside-of-quotes occurrences
    /// of each candidate and take the winner. Falls back to comma when nothing
    /// else stands out.
    /// </summary>
    private static string DetectDelimiter(Stream stream)
    {
        // A stream that cannot seek cannot be rewound after peeking, so comma is used without
        // reading anything.
        if (!stream.CanSeek)
            return DefaultDelimiter;

        var startPosition = stream.Position;
        try
        {
            // StreamReader buffers ahead of the first line, so the stream is rewound through
            // Position in the finally block, not through this reader.
            using var reader = new StreamReader(stream, leaveOpen: true);
            var headerLine = reader.ReadLine();
            return string.IsNullOrEmpty(headerLine) ? DefaultDelimiter : PickDelimiter(headerLine);
        }
        finally
        {
            stream.Position = startPosition;
        }
    }

    private static string PickDelimiter(string headerLine)
    {
        var counts = new Dictionary<char, int>();
        var inQuotes = false;
        foreach (var ch in headerLine)
        {
            // Quote characters toggle the quoted state, so a separator inside a quoted header name
            // is not counted.
            if (ch == '"') { inQuotes = !inQuotes; continue; }
            if (inQuotes) continue;
            if (Array.IndexOf(CandidateDelimiters, ch) < 0) continue;
            counts[ch] = counts.GetValueOrDefault(ch) + 1;
        }

        // Comma is the starting choice, so a header with no candidate characters outside quotes
        // yields comma.
        var best = DefaultDelimiter[0];
        var bestCount = 0;
        foreach (var ch in CandidateDelimiters)
        {
            var c = counts.GetValueOrDefault(ch);
            // Strict greater-than keeps the earlier candidate on a tie. For "a;b|c;d|e", ';' and
            // '|' both count 2, and ';' wins because it comes first in the array.
            if (c > bestCount) { best = ch; bestCount = c; }
        }
        return best.ToString();
    }

    private static List<string> ReadHeaders(NReco.Csv.CsvReader csvReader)
    {
        var headers = new List<string>();
        for (var i = 0; i < csvReader.FieldsCount; i++)
            headers.Add(csvReader[i].Trim());
        return headers;
    }

    // NReco.Csv is forward-only; rows are streamed and the reader is closed in Dispose.
    private sealed class CsvRowReader(
            Stream stream,
            StreamReader streamReader,
            NReco.Csv.CsvReader csvReader,
            List<string> headers,
            ColumnMapping resolvedMapping,
            ColumnIndices columnIndices) : EventLogRowReader
    {
        /// <summary>
        /// One pool per row reader, so every row parsed by this reader shares the same instances
        /// for repeated case ids, activities and resources.
        /// </summary>
        private readonly EventLogStringPool _stringPool = new(250000);

        public override ColumnMapping ResolvedMapping => resolvedMapping;
        public override IReadOnlyList<string> Headers => headers;
        /// <summary>
        /// StreamReader buffers, so this position can run ahead of the row being parsed.
        /// </summary>
        protected override long BytesRead => stream.CanSeek ? stream.Position : 0;
        /// <summary>
        /// The total row count of a streamed CSV is not known without reading the whole file.
        /// </summary>
        protected override long? RowsTotal => null;

        protected override bool MoveNext() => csvReader.Read();

        protected override EventLogRow ParseCurrent()
        {
            try
            {
                // The required fields are checked in order (case id, activity, timestamp), and the
                // first one that fails sets the skip reason.
                var caseId = csvReader[columnIndices.CaseId].Trim();
                if (string.IsNullOrWhiteSpace(caseId))
                    return SkipRow(RowSkipReason.EmptyValue(resolvedMapping.CaseIdColumn));

                var activity = csvReader[columnIndices.Activity].Trim();
                if (string.IsNullOrWhiteSpace(activity))
                    return SkipRow(RowSkipReason.EmptyValue(resolvedMapping.ActivityColumn));

                var rawTimestamp = csvReader[columnIndices.Timestamp].Trim();
                if (string.IsNullOrEmpty(rawTimestamp))
                    return SkipRow(RowSkipReason.EmptyValue(resolvedMapping.TimestampColumn));
                if (!EventLogTimestampParser.TryParse(rawTimestamp, out var timestamp))
                    return SkipRow(RowSkipReason.BadTimestamp(resolvedMapping.TimestampColumn, rawTimestamp));

                DateTime? endTimestamp = null;
                // An index of -1 means no end-timestamp column; an unparseable end value gives
                // null rather than skipping the row.
                if (columnIndices.EndTimestamp >= 0 &&
                    EventLogTimestampParser.TryParse(csvReader[columnIndices.EndTimestamp], out var et))
                    endTimestamp = et;

                string? resource = null;
                if (columnIndices.Resource >= 0)
                {
                    var raw = csvReader[columnIndices.Resource].Trim();
                    // A blank resource cell becomes null instead of an empty string.
                    if (!string.IsNullOrWhiteSpace(raw))
                        resource = _stringPool.Intern(raw);
                }

                // The indexer lambda lets the shared helper read cells without knowing the source
                // format.
                var attributes = EventLogParserHelper.BuildAttributes(
                    columnIndex => csvReader[columnIndex],
                    csvReader.FieldsCount, headers, columnIndices, resource, _stringPool);

                return new EventLogRow(_stringPool.Intern(caseId), _stringPool.Intern(activity),
                    timestamp, endTimestamp,
                    attributes.Count > 0 ? attributes : null);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A malformed CSV record reached a column we indexed, or anything
                // else unexpected on this row. Skip it rather than abort the parse.
                return SkipRow(RowSkipReason.Unexpected);
            }
        }

        /// <summary>
        /// Disposing the StreamReader leaves the underlying stream open, because it was created
        /// with leaveOpen.
        /// </summary>
        public override void Dispose() => streamReader.Dispose();
    }
}
