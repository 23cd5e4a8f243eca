/*
 * Immutable positional records carry one employee's read-side data: a summary row, which is reused
 * as the profile header, plus calendar cells and named counts.
 */
using System;
using System.Collections.Generic;

namespace WelveLia.TaskMining.Read.Dtos
{
    public record EmployeeListItemDto(
        int RecorderId,
        string EmployeeName,
        string Position,
        string Department,
        int RoutineOperationsTotal,
        int ProcessesCount,
        int OperationsCount,
        int WorkingDays,
        double AvgOpsPerDay);
    public record CalendarCellDto(
        DateOnly Date,
        int OpsCount,
        int HeatLevel);
    /// <summary>
    /// The profile uses this same shape for both its process list and its operation list.
    /// </summary>
    public record NamedCountDto(
        int LocalId,
        string Name,
        int SessionsCount);
    /// <summary>
    /// BusiestProcess is nullable, so a profile may carry no busiest process.
    /// </summary>
    public record EmployeeProfileDto(
        EmployeeListItemDto Header,
        string? BusiestProcess,
        IReadOnlyList<CalendarCellDto> Calendar,
        IReadOnlyList<NamedCountDto> Processes,
        IReadOnlyList<NamedCountDto> Operations);
}
