using WelveLia.AI.Services.Ingestion;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Graph;

/// <summary>
/// Incremental materialization: rows of one job's CSV are written as they arrive, so the
/// caller never holds all events + all event_objects for a large file in memory at once.
/// </summary>
public interface IOcelMaterializationSession : IAsyncDisposable
{
    /// <summary>
    /// Write batches as they arrive, then call CompleteAsync once after the last batch to get the
    /// counts.
    /// </summary>
    Task WriteAsync(IReadOnlyList<EventLogRow> rows, CancellationToken cancellationToken = default);
    Task<OcelMaterializationCounts> CompleteAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Running total of events written so far in this session.
    /// </summary>
    long EventsWritten { get; }
}

public interface IOcelMaterializer
{
    Task<OcelMaterializationCounts> MaterializeAsync(
        Guid businessProcessId, IReadOnlyList<EventTrace> traces,
        string sourceSystem, Guid ingestionJobId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Streaming form of MaterializeAsync for inputs too large to hold as traces. Dispose the
    /// session when done.
    /// </summary>
    Task<IOcelMaterializationSession> BeginAsync(
        Guid businessProcessId, string sourceSystem, Guid ingestionJobId,
        CancellationToken cancellationToken = default);
}
