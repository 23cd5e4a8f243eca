/*
 * Immutable per-recorder row: name, average day hours and how many days had data.
 */
namespace WelveLia.Application.DTOs.TaskMining
{
    public sealed record WorkdayEmployeeSummaryDto(
        int RecorderId,
        string Name,
        double AvgDayHours,
        int DaysWithData);
}
