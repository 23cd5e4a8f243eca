/*
 * Groups dashboard approval entries into three lists: approvals, ready to publish, and needs
 * revision.
 */
using WelveLia.Shared.Enums;
using System.Text.Json.Serialization;

namespace WelveLia.Shared.ViewModels;

public record ApprovalOverviewDashboardsDto(
    IReadOnlyCollection<ApprovalDashboardDto> Approvals,
    IReadOnlyCollection<ApprovalDashboardDto> ReadyToPublish,
    IReadOnlyCollection<ApprovalDashboardDto> NeedsRevision)
{
    /// <summary>
    /// Shared instance whose three collections are empty, built with collection expressions.
    /// </summary>
    public static ApprovalOverviewDashboardsDto Empty = new ([], [], []);
}
