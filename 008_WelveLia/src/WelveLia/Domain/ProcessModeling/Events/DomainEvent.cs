using System.Text.Json.Serialization;

namespace WelveLia.Domain.ProcessModeling.Events;

/// <summary>
/// Base class for all domain events.
/// Events are immutable facts about things that happened in the domain.
/// </summary>
public abstract record DomainEvent
{
    // JSON ignore for core metadata - it's stored separately in EventEntity
    // This prevents the EventData JSON from being huge with metadata that's already
    // stored as separate columns. This saves significant storage space in large systems.
    [JsonIgnore]
    public Guid EventId { get; set; } = Guid.NewGuid();

    [JsonIgnore]
    public Guid AggregateId { get; set; }

    [JsonIgnore]
    public Guid BranchId { get; set; }

    [JsonIgnore]
    public long Version { get; set; }

    [JsonIgnore]
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;

    [JsonIgnore]
    public Guid UserId { get; set; }

    /// <summary>
    /// All metadata is JsonIgnore'd, so a deserialized event gets a fresh EventId and the current
    /// Timestamp from these initializers. Copy the real values from EventEntity after reading.
    /// </summary>
    protected internal DomainEvent() { }
}
