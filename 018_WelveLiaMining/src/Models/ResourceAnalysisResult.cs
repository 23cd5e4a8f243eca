namespace WelveLia.Mining.Models;

/// <summary>
/// Результат анализа ресурсов: кто кого передаёт, нагрузка по времени, матрица «кто—что».
/// </summary>
public sealed record ResourceAnalysisResult(
    IReadOnlyList<HandoverEntry> Handovers,
    IReadOnlyList<WorkloadEntry> WorkloadSeries,
    IReadOnlyList<ResourceActivityEntry> ResourceActivityMatrix,
    IReadOnlyList<string> UniqueResources,
    PeriodGranularity Granularity)
{
    /// <summary>
    /// Set through an initializer rather than the constructor, so it is left out of Deconstruct; it
    /// defaults to an empty array, so it is never null when not set.
    /// </summary>
    public IReadOnlyList<ResourceIdentityEntry> ResourceIdentities { get; init; } = Array.Empty<ResourceIdentityEntry>();
}

/// <summary>
/// Only Resource is required; the other details are nullable and may each be absent.
/// </summary>
public sealed record ResourceIdentityEntry(
    string Resource,
    string? EmployeeRowId,
    string? DisplayName,
    string? Position,
    string? Department);

/// <summary>Передача работы между ресурсами.</summary>
public sealed record HandoverEntry(string From, string To, int Count);

/// <summary>Нагрузка ресурса по периодам.</summary>
public sealed record WorkloadEntry(string Resource, DateOnly PeriodStart, int ActiveCases);

/// <summary>Матрица «ресурс — активность».</summary>
public sealed record ResourceActivityEntry(string Resource, string Activity, int Count);
