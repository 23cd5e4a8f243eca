/*
 * Immutable workday summary response: a count of employees with data, a KPI block, and read-only
 * breakdowns by date, start hour, end hour, duration bin, day of month and employee.
 */
namespace WelveLia.Application.DTOs.TaskMining
{
    public sealed record WorkdaySummaryResponseDto(
        int EmployeesWithData,
        WorkdayKpiDto Kpi,
        IReadOnlyList<WorkdaySummaryDateDto> ByDate,
        IReadOnlyList<WorkdayHourBucketDto> StartHours,
        IReadOnlyList<WorkdayHourBucketDto> EndHours,
        IReadOnlyList<WorkdayDurationBinDto> DurationBins,
        IReadOnlyList<WorkdayMonthDayDto> ByMonthDay,
        IReadOnlyList<WorkdayEmployeeSummaryDto> ByEmployee);
}
