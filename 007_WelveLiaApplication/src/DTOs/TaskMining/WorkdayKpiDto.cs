namespace WelveLia.Application.DTOs.TaskMining;

/// <summary>Усреднённые KPI за день.</summary>
public sealed record WorkdayKpiDto(
    double AvgProductiveHours,
    double AvgUnproductiveHours,
    double AvgIdleHours,
    int DaysWithData);
