/*
 * Immutable read-side records for a paged list, KPI figures, the latest showcase run and epoch
 * list rows.
 */
namespace WelveLia.TaskMining.Read.Dtos;

/// <summary>
/// Total is kept apart from Items, so it can count more entries than the page holds.
/// </summary>
public record PagedResultDto<TItem>(
    IReadOnlyList<TItem> Items,
    int Total);

public record KpiDto(
    int AutomationPotentialAvg,
    int ProcessesFound,
    int OperationsFound,
    int EmployeesAffected,
    int EmployeesTotal,
    double RoutineHoursTotal);

public record LatestShowcaseDto(
    int RunId,
    DateOnly PeriodFrom,
    DateOnly PeriodTo,
    DateTime? CompletedAt,
    IReadOnlyList<string> Departments,
    KpiDto Kpi,
    bool IsCurrent);

public record EpochListItemDto(
    int RunId,
    string ModelVersion,
    DateOnly? PeriodFrom,
    DateOnly? PeriodTo,
    DateTime TrainedAt,
    bool IsCurrent,
    int OperationsCount,
    int ProcessesCount);
