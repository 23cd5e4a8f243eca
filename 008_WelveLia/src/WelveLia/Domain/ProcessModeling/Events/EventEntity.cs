using System;

namespace WelveLia.Domain.ProcessModeling.Events;

/// <summary>
/// Represents a persisted domain event in the event store.
/// </summary>
public class EventEntity
{
    /// <summary>
    /// Global sequence ID (auto-incrementing).
    /// Used for ordering events.
    /// </summary>
    public long EventSequenceId { get; set; }

    /// <summary>
    /// Event ID.
    /// </summary>
    public Guid EventId { get; set; }

    /// <summary>
    /// Aggregate ID this event belongs to.
    /// </summary>
    public Guid AggregateId { get; set; }

    /// <summary>
    /// Branch ID this event was stored in.
    /// </summary>
    public Guid BranchId { get; set; }

    /// <summary>
    /// Version number within the aggregate's event stream.
    /// </summary>
    public long Version { get; set; }

    /// <summary>
    /// Timestamp when event occurred.
    /// </summary>
    public DateTimeOffset Timestamp { get; set; }

    /// <summary>
    /// User who triggered the event.
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// The specific operation ID that triggered this event (for Undo/Redo grouping).
    /// </summary>
    public Guid? OperationId { get; set; }

    /// <summary>
    /// Fully qualified event type name.
    /// </summary>
    public string EventType { get; set; } = string.Empty;

    /// <summary>
    /// Serialized event payload (JSON).
    /// </summary>
    public string EventData { get; set; } = string.Empty;
}
