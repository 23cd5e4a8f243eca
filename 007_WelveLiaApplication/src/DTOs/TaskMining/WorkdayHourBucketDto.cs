namespace WelveLia.Application.DTOs.TaskMining;

/// <summary>Гистограмма: сколько дней начали работу в заданный час.</summary>
public sealed record WorkdayHourBucketDto(int Hour, int Days);
