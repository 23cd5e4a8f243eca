/*
 * Reads spreadsheet event logs through ExcelDataReader and turns each sheet row into an event
 * record or a skip reason. The first row read becomes the headers and is resolved against the
 * caller's column mapping into column indices. A row reader then advances the spreadsheet reader
 * one row at a time. Parse drains that reader into a single result, and Sniff returns the headers,
 * a bounded sample of rows and a row-count estimate. Only the sheet the reader starts on is read,
 * because no call ever moves to another result set.
 */
using System.Text;
using ExcelDataReader;
using WelveLia.AI.Agents.Tools;
using WelveLia.Application.Common;

namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// Excel parser (.xlsx / .xls) built on ExcelDataReader.
/// </summary>
public sealed class EventLogExcelParser : IEventLogParser
{
    static EventLogExcelParser()
    {
        // Required for some legacy files that use non-UTF encoding (Windows-1251).
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public EventLogRowReader OpenRows(Stream stream, ColumnMapping? mapping = null)
    {
        // The factory picks the reader for the stream's workbook format; the reader passes to
        // ExcelRowReader on success and is disposed here only on failure.
        var excelReader = ExcelDataReader.ExcelReaderFactory.CreateReader(stream);
        try
        {
            if (!excelReader.Read())
                throw new InvalidOperationException("Excel-файл пуст или не содержит данных");

            var headers = ReadHeaders(excelReader);
            var resolvedMapping = EventLogParserHelper.ResolveMapping(headers, mapping);
            var columnIndices = EventLogParserHelper.BuildColumnIndices(headers, resolvedMapping);
            return new ExcelRowReader(excelReader, headers, resolvedMapping, columnIndices);
        }
        catch
        {
            excelReader.Dispose();
            throw;
        }
    }

    public EventLogParseResult Parse(Stream stream, ColumnMapping? mapping = null,
        IProgress<ParseProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        using var rows = OpenRows(stream, mapping);
        return EventLogParserHelper.ParseAll(rows, progress, cancellationToken);
    }

    public EventLogSniffResult Sniff(Stream stream, int maxRows = 100)
    {
        using var excelReader = ExcelDataReader.ExcelReaderFactory.CreateReader(stream);

        if (!excelReader.Read())
            return new EventLogSniffResult(Array.Empty<string>(), Array.Empty<IReadOnlyDictionary<string, string>>(), 0, "xlsx");

        var headers = ReadHeaders(excelReader);

        // Capacity is capped at 100 so a large maxRows does not preallocate a large list.
        var rows = new List<IReadOnlyDictionary<string, string>>(Math.Min(maxRows, 100));
        while (rows.Count < maxRows && excelReader.Read())
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            // Cells beyond the header count are ignored, and empty cells become empty strings.
            for (var i = 0; i < headers.Count && i < excelReader.FieldCount; i++)
                values[headers[i]] = excelReader.GetValue(i)?.ToString() ?? string.Empty;
            rows.Add(values);
        }

        var totalRows = excelReader.RowCount;
        // The header row is subtracted from the reported row count, so 501 rows gives 500. When
        // the count is not positive, the number of sampled rows is used instead.
        var rowCountEstimate = totalRows > 0 ? Math.Max(totalRows - 1, 0) : rows.Count;
        return new EventLogSniffResult(headers, rows, rowCountEstimate, "xlsx");
    }

    private static List<string> ReadHeaders(IExcelDataReader excelReader)
    {
        var headers = new List<string>();
        for (var i = 0; i < excelReader.FieldCount; i++)
            headers.Add(excelReader.GetValue(i)?.ToString()?.Trim() ?? $"Column{i}");
        return headers;
    }

    // ExcelDataReader is forward-only; the single pass over the sheet streams one
    // row at a time without buffering the rows or the materialized event list.
    private sealed class ExcelRowReader(
        IExcelDataReader excelReader,
        List<string> headerList,
        ColumnMapping resolvedMapping,
        ColumnIndices columnIndices) : EventLogRowReader
    {
        private readonly EventLogStringPool _stringPool = new(250000);

        public override ColumnMapping ResolvedMapping => resolvedMapping;
        public override IReadOnlyList<string> Headers => headerList;
        protected override long BytesRead => 0;
        /// <summary>
        /// The header row is excluded, so a count of 1001 rows reports 1000 data rows; a count of
        /// zero or less reports the total as unknown.
        /// </summary>
        protected override long? RowsTotal => excelReader.RowCount > 0 ? excelReader.RowCount - 1 : null;

        protected override bool MoveNext() => excelReader.Read();

        protected override EventLogRow ParseCurrent()
        {
            try
            {
                var caseId = excelReader.GetValue(columnIndices.CaseId)?.ToString()?.Trim();
                if (string.IsNullOrWhiteSpace(caseId))
                    return SkipRow(RowSkipReason.EmptyValue(resolvedMapping.CaseIdColumn));

                var activity = excelReader.GetValue(columnIndices.Activity)?.ToString()?.Trim();
                if (string.IsNullOrWhiteSpace(activity))
                    return SkipRow(RowSkipReason.EmptyValue(resolvedMapping.ActivityColumn));

                // The raw cell object, not its string form, is given to the timestamp parser, so
                // typed cell values reach it unchanged.
                var rawValue = excelReader.GetValue(columnIndices.Timestamp);
                if (EventLogTimestampParser.IsEmptyCell(rawValue))
                    return SkipRow(RowSkipReason.EmptyValue(resolvedMapping.TimestampColumn));
                if (!EventLogTimestampParser.TryParse(rawValue, out var timestamp))
                    return SkipRow(RowSkipReason.BadTimestamp(resolvedMapping.TimestampColumn, rawValue?.ToString()));

                DateTime? endTimestamp = null;
                // An index of -1 means no end-timestamp column; an end value that fails to parse
                // leaves endTimestamp null and keeps the row.
                if (columnIndices.EndTimestamp >= 0 &&
                    EventLogTimestampParser.TryParse(excelReader.GetValue(columnIndices.EndTimestamp), out var et))
                    endTimestamp = et;

                string? resource = null;
                if (columnIndices.Resource >= 0)
                {
                    // A blank or missing resource cell becomes null; otherwise the trimmed value
                    // is interned in the pool this reader shares across its rows.
                    resource = excelReader.GetValue(columnIndices.Resource)?.ToString()?.Trim();
                    if (string.IsNullOrWhiteSpace(resource))
                        resource = null;
                    else
                        resource = _stringPool.Intern(resource);
                }

                // The lambda turns each cell into a string for the shared attribute builder,
                // giving null for an empty cell.
                var attributes = EventLogParserHelper.BuildAttributes(
                    columnIndex => excelReader.GetValue(columnIndex)?.ToString(),
                    excelReader.FieldCount, headerList, columnIndices, resource, _stringPool);

                return new EventLogRow(_stringPool.Intern(caseId), _stringPool.Intern(activity),
                    timestamp, endTimestamp,
                    attributes.Count > 0 ? attributes : null);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Corrupted/odd cell values (exotic formats, formulas, …) must not
                // abort the whole file — skip the row and keep parsing.
                return SkipRow(RowSkipReason.Unexpected);
            }
        }

        /// <summary>
        /// Disposing the spreadsheet reader ends the single forward pass; the stream itself is not
        /// closed here.
        /// </summary>
        public override void Dispose() => excelReader.Dispose();
    }
}
