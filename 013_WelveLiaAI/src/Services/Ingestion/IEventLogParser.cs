/*
 * Reads an event log from a stream in three ways: row by row, as a full parse with optional
 * progress and cancellation, or as a sniff of at most maxRows rows (100 by default).
 */
using WelveLia.AI.Models.Ocel;

namespace WelveLia.AI.Services.Ingestion;

public interface IEventLogParser
{
    // Построчное чтение записей журнала.
    EventLogRowReader OpenRows(Stream stream, ColumnMapping? mapping = null);
    EventLogParseResult Parse(
        Stream stream,
        ColumnMapping? mapping = null,
        IProgress<ParseProgress>? progress = null,
        CancellationToken cancellationToken = default);
    EventLogSniffResult Sniff(Stream stream, int maxRows = 100);
}
