/*
 * Reports that an active draft already exists for the same aggregate, parent branch and fork
 * version, and exposes the blocking draft's branch ID.
 */
namespace WelveLia.Domain.ProcessModeling.Exceptions;

/// <summary>
/// Unlike the map exceptions, it derives directly from InvalidOperationException and has no MapId.
/// </summary>
public class DraftAlreadyExistsException(
    Guid aggregateId,
    Guid parentBranchId,
    long forkVersion,
    Guid existingDraftBranchId)
    : InvalidOperationException($"An active draft branch '{existingDraftBranchId}' already exists for aggregate '{aggregateId}' forked from branch '{parentBranchId}' at version '{forkVersion}'.")
{
    public Guid AggregateId { get; } = aggregateId;

    public Guid ParentBranchId { get; } = parentBranchId;

    public long ForkVersion { get; } = forkVersion;

    public Guid ExistingDraftBranchId { get; } = existingDraftBranchId;
}
