/*
 * Serves workday statistics for one recorder, and as summaries across departments and recorder
 * ids: day breakdowns, application usage and the available date range.
 */
using WelveLia.Application.DTOs.TaskMining;

namespace WelveLia.Services.TaskMining.Interfaces;

public interface IWorkdayPhotoService
{
    /// <summary>
    /// Only the day queries take utcOffsetMinutes; the app and range queries take no offset.
    /// </summary>
    Task<WorkdayDaysResponseDto> GetDaysAsync(int recorderId, DateOnly from, DateOnly to, int utcOffsetMinutes, CancellationToken ct);
    Task<WorkdayAppsResponseDto> GetAppsAsync(int recorderId, DateOnly from, DateOnly to, CancellationToken ct);
    Task<WorkdayRangeDto> GetRangeAsync(int recorderId, CancellationToken ct);

    /// <summary>
    /// Summary methods take two read-only filters, departments and recorder ids, in place of a
    /// single recorderId.
    /// </summary>
    Task<WorkdaySummaryResponseDto> GetSummaryDaysAsync(
        IReadOnlyCollection<string> departments,
        IReadOnlyCollection<int> recorderIds,
        DateOnly from,
        DateOnly to,
        int utcOffsetMinutes,
        CancellationToken ct);

    Task<WorkdayAppsResponseDto> GetSummaryAppsAsync(
        IReadOnlyCollection<string> departments,
        IReadOnlyCollection<int> recorderIds,
        DateOnly from,
        DateOnly to,
        CancellationToken ct);

    Task<WorkdayRangeDto> GetSummaryRangeAsync(
        IReadOnlyCollection<string> departments,
        IReadOnlyCollection<int> recorderIds,
        CancellationToken ct);
}
