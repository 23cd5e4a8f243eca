namespace WelveLia.Application.DTOs.TaskMining;

/// <summary>Среднее за один календарный день с номером для графика трендов.</summary>
public sealed record WorkdayMonthDayDto(int DayOfMonth, double AvgDayHours);
