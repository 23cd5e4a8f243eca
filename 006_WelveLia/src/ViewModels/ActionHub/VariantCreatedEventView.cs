/*
 * Event payload for a variant branch created from a parent branch of a map; required members must
 * be set when the record is created, while CreatedByDisplayName may be null.
 */
using WelveLia.ViewModels.ActionHub;

namespace WelveLia.ViewModels.ActionHub;

public sealed record VariantCreatedEventView
{
    public required Guid MapId { get; init; }
    public required Guid ParentBranchId { get; init; }
    public required Guid NewBranchId { get; init; }
    public required Guid CreatedByUserId { get; init; }
    public string? CreatedByDisplayName { get; init; }
    public required DateTimeOffset Timestamp { get; init; }
}
