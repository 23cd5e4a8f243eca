/*
 * Event payload for a published map version, carrying the old and new branch ids, the version
 * number and the publisher; every member is required, so all must be set when the record is
 * created.
 */
using WelveLia.ViewModels.ActionHub;

namespace WelveLia.ViewModels.ActionHub;

public sealed record VersionPublishedEventView
{
    public required Guid MapId { get; init; }
    public required Guid OldBranchId { get; init; }
    public required Guid NewBranchId { get; init; }
    public required int PublishedVersionNumber { get; init; }
    public required string PublisherDisplayName { get; init; }
    public required Guid PublisherUserId { get; init; }
    public required DateTimeOffset Timestamp { get; init; }
}
