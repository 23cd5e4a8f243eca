/*
 * Reports an optimistic concurrency conflict on one aggregate, exposing both versions as
 * properties so callers need not parse the message.
 */
namespace WelveLia.Domain.ProcessModeling.Exceptions;

/// <summary>
/// Exception thrown when an optimistic concurrency conflict is detected.
/// </summary>
public sealed class AggregateConcurrencyException : InvalidOperationException
{
    public Guid AggregateId { get; }

    public long ExpectedVersion { get; }

    public long ActualVersion { get; }

    /// <summary>
    /// Catch blocks for InvalidOperationException also receive this, since it derives from that
    /// type.
    /// </summary>
    public AggregateConcurrencyException(Guid aggregateId, long expectedVersion, long actualVersion)
        : base($"Concurrency conflict on aggregate {aggregateId}: expected version {expectedVersion}, actual {actualVersion}")
    {
        AggregateId = aggregateId;
        ExpectedVersion = expectedVersion;
        ActualVersion = actualVersion;
    }
}
