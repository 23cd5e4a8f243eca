namespace WelveLia.Shared.ViewModels;

/// <summary>Home dashboard: the visible spaces and the approval lists.</summary>
public record ProcessMapDashboardsDto(
    IReadOnlyCollection<SpaceDashboardDto> Spaces,
    IReadOnlyCollection<ApprovalDashboardDto> Approvals,
    IReadOnlyCollection<ApprovalDashboardDto> NeedsRevision,
    IReadOnlyCollection<ApprovalDashboardDto> ReadyToPublish)
{
    /// <summary>Spaces only; the approval lists are empty.</summary>
    public static ProcessMapDashboardsDto OnlySpaces(IReadOnlyCollection<SpaceDashboardDto> spaces) => new(spaces, [], [], []);
}
