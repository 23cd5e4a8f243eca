namespace WelveLia.Application.DTOs.TaskMining;

/// <summary>A recording session — a workday bucket produced by one process recorder.</summary>
public sealed record WorkdayRecorderDto(int Id, string Name, string? Employee, string? Department);

/// <summary>Everything the Workdays Analytics page needs for one recorder: KPIs, the per-day
/// rows, and the distribution series.</summary>
public sealed record WorkdayDaysResponseDto(
    WorkdayRecorderDto Recorder,
    IReadOnlyList<WorkdayDayDto> Days,
    WorkdayKpiDto Kpi,
    IReadOnlyList<WorkdayHourBucketDto> StartHours,
    IReadOnlyList<WorkdayHourBucketDto> EndHours,
    IReadOnlyList<WorkdayDurationBinDto> DurationBins,
    IReadOnlyList<WorkdayMonthDayDto> ByMonthDay);

/// <summary>The min/max work date recorded across the selected sessions (either may be null).</summary>
public sealed record WorkdayRangeDto(DateOnly? MinDate, DateOnly? MaxDate);

/// <summary>One application's usage across the selected workdays, with its productive /
/// unproductive split.</summary>
public sealed record WorkdayAppDto(
    string App,
    double ProductiveHours,
    double UnproductiveHours,
    double TotalHours);

/// <summary>Application usage across the selected workdays.</summary>
public sealed record WorkdayAppsResponseDto(IReadOnlyList<WorkdayAppDto> Apps);

/// <summary>A single recorded workday tagged with the recorder that produced it.</summary>
public sealed record WorkdayEmployeeDayDto(int RecorderId, WorkdayDayDto Day);
