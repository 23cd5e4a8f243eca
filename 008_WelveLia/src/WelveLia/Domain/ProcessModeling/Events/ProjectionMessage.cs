using WelveLia.Domain.Common.Interfaces;

namespace WelveLia.Domain.ProcessModeling.Events;

/// <summary>
/// Represents a message in the projection queue.
/// Used for reliable async processing with sequence tracking for gap detection.
/// </summary>
public class ProjectionMessage : IConcurrencyVersion
{
    public long Id { get; set; }

    public Guid AggregateId { get; set; }

    public Guid BranchId { get; set; }

    public string EventsJson { get; set; } = string.Empty;

    public DateTimeOffset OccurredAt { get; set; }

    public long SequenceNumber { get; set; }

    /// <summary>
    /// Counts projection tries. LastError and LastErrorAt hold only the most recent failure.
    /// </summary>
    public int ProjectionAttempts { get; set; }

    public string? LastError { get; set; }

    public DateTimeOffset? LastErrorAt { get; set; }

    /// <summary>
    /// Concurrency token from IConcurrencyVersion, so concurrent updates to one message conflict
    /// instead of silently overwriting.
    /// </summary>
    public long ConcurrencyVersion { get; set; }
}
