namespace WelveLia.Application.DTOs.TaskMining;

/// <summary>Предварительный расчет одного рабочего дня (предпросмотр).</summary>
public sealed record WorkdayDayDto(
    DateOnly Date,
    DateTime? StartTime,
    DateTime? EndTime,
    double DayHours,
    double? PlanHours,
    double ProductiveHours,
    double UnproductiveHours,
    double IdleHours);
