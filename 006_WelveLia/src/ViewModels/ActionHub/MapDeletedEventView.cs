namespace WelveLia.ViewModels.ActionHub;

/// <summary>
/// VM для отображения события удаления карты в UI
/// </summary>
public sealed record MapDeletedEventView
{
    /// <summary>
    /// Every member is required, so each deletion notice names the map and deleting user.
    /// </summary>
    public required Guid MapId { get; init; }
    public required string MapTitle { get; init; }
    public required Guid DeletedByUserId { get; init; }
    public required string DeletedByDisplayName { get; init; }
    public required DateTimeOffset Timestamp { get; init; }
}
