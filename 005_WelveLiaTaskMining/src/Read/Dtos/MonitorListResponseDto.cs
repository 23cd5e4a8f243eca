/*
 * Immutable records that carry a monitor list response: one row per recorder, plus summary
 * counters returned alongside them.
 */
namespace WelveLia.TaskMining.Read.Dtos;

public record MonitorListItemDto(
    int RecorderId,
    string Name,
    string Employee,
    string Department,
    string Status,
    int ProcessesCount,
    int OperationsCount,
    double Fte,
    double AvgWorkingDaySeconds);

/// <summary>
/// The event counts are nullable, so a response can omit event figures while still carrying the
/// online and total counts.
/// </summary>
public record MonitorsKpiDto(
    int OnlineCount,
    int TotalCount,
    long? EventsToday,
    long? EventsTotal);

public record MonitorListResponseDto(
    IReadOnlyList<MonitorListItemDto> Monitors,
    MonitorsKpiDto Kpi);
