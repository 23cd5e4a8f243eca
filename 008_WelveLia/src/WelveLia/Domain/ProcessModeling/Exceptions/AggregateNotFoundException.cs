/*
 * Reports a missing aggregate, deriving from KeyNotFoundException so generic not-found handlers
 * also catch it.
 */
namespace WelveLia.Domain.ProcessModeling.Exceptions;

public class AggregateNotFoundException : KeyNotFoundException
{
    public Guid AggregateId { get; }

    public Guid BranchId { get; }

    public AggregateNotFoundException(Guid aggregateId, Guid branchId, string message) : base(message)
    {
        AggregateId = aggregateId;
        BranchId = branchId;
    }

    /// <summary>
    /// With this overload both ID properties stay Guid.Empty.
    /// </summary>
    public AggregateNotFoundException(string message) : base(message)
    {
    }
}
