namespace WelveLia.TaskMining.Read.Dtos;

/// <summary>
/// Полный диапазон дат строк.
/// </summary>
public record AnalyticsRangeDto(
    DateOnly? MinDate,
    DateOnly? MaxDate
);
