namespace WelveLia.Application.DTOs.TaskMining;

/// <summary>Гистограмма: распределение длительности дня.</summary>
public sealed record WorkdayDurationBinDto(double? FromHours, double? ToHours, int Days);
