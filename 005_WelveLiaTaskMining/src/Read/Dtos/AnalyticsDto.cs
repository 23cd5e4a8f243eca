namespace WelveLia.TaskMining.Read.Dtos;

/// <summary>KPI summary counts.</summary>
public record AnalyticsKpiDto(int OperationsCount, int ProcessesCount, int EmployeesCount);

/// <summary>One extreme (longest / shortest) operation or process with its <c>LocalId</c>.</summary>
public record AnalyticsExtremeDto(int LocalId, string Name, double Value);

/// <summary>Min / Max extremes over a set of durations (operation or process).</summary>
public record AnalyticsMinMaxDto(AnalyticsExtremeDto? Min, AnalyticsExtremeDto? Max);

/// <summary>Dashboard header payload: KPI counts plus per-operation and per-process duration extremes.</summary>
public record AnalyticsHeaderDto(AnalyticsKpiDto Kpi, AnalyticsMinMaxDto OperationDurationS, AnalyticsMinMaxDto ProcessDurationS);

/// <summary>Task count per recorder.</summary>
public record AnalyticsUserCountDto(int RecorderId, string? EmployeeName, string? Department, int Count);

/// <summary>Total operation duration grouped by operation <c>LocalId</c>.</summary>
public record AnalyticsTimeShareDto(int LocalId, string Name, double TotalDurationS);

/// <summary>Avg duration per recorder, with employee name.</summary>
public record AnalyticsUserAvgDto(int RecorderId, string? EmployeeName, double AvgDurationS);

/// <summary>Avg duration per department.</summary>
public record AnalyticsDepartmentAvgDto(string Department, double AvgDurationS);
