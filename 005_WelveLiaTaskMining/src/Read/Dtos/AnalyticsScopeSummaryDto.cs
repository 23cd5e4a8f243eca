/*
 * Groups a complexity min/max with per-user, per-department, time-share and quadrant lists for one
 * analytics scope; ProcessAnalyticsSummaryDto carries one for Operations and one for Processes.
 */
namespace WelveLia.TaskMining.Read.Dtos;

public record AnalyticsScopeSummaryDto(
    AnalyticsMinMaxDto                          Complexity,
    IReadOnlyList<AnalyticsUserCountDto>        CountByUser,
    IReadOnlyList<AnalyticsTimeShareDto>        TimeShare,
    IReadOnlyList<AnalyticsUserAvgDto>          AvgByUser,
    IReadOnlyList<AnalyticsDepartmentAvgDto>    AvgByDepartment,
    IReadOnlyList<AnalyticsQuadrantPointDto>    Quadrant)
{
    /// <summary>
    /// Built once and shared, with null min and max and zero-length arrays, so each list reads as
    /// empty rather than null.
    /// </summary>
    public static AnalyticsScopeSummaryDto Empty { get; } = new(
        Complexity:      new AnalyticsMinMaxDto(null, null),
        CountByUser:     Array.Empty<AnalyticsUserCountDto>(),
        TimeShare:       Array.Empty<AnalyticsTimeShareDto>(),
        AvgByUser:       Array.Empty<AnalyticsUserAvgDto>(),
        AvgByDepartment: Array.Empty<AnalyticsDepartmentAvgDto>(),
        Quadrant:        Array.Empty<AnalyticsQuadrantPointDto>());
}
