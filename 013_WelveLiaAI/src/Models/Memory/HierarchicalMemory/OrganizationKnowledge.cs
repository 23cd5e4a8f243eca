/*
 * Describes an organization's profile and renders it as a Russian-language prompt section. A
 * second record carries optional fields for updating that profile.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace WelveLia.AI.Models.Memory.HierarchicalMemory;

public sealed record OrganizationKnowledge
{
    public string? Industry { get; init; }
    public string? CompanySize { get; init; }
    public string? ErpSystems { get; init; }
    public int ProcessMaturity { get; init; }
    public IReadOnlyList<string> LicensedModules { get; init; } = [];
    public int ProcessCount { get; init; }
    public int TotalAnalysisRuns { get; init; }
    public DateTime? LastUpdated { get; init; }

    /// <summary>
    /// Emits a heading plus one line per field that is set, skipping empty strings and zero or
    /// negative counts. A record with nothing set still yields the heading. LicensedModules and
    /// LastUpdated are never rendered.
    /// </summary>
    public string ToPromptFragment()
    {
        var sb = new StringBuilder();
        sb.AppendLine("### Профиль организации");
        if (!string.IsNullOrEmpty(Industry)) sb.AppendLine($"Отрасль: {Industry}");
        if (!string.IsNullOrEmpty(CompanySize)) sb.AppendLine($"Размер: {CompanySize}");
        if (!string.IsNullOrEmpty(ErpSystems)) sb.AppendLine($"ERP: {ErpSystems}");
        // Printed against a scale of 5, so 3 becomes "3/5"; values above 5 are printed as given.
        if (ProcessMaturity > 0) sb.AppendLine($"Зрелость процессов: {ProcessMaturity}/5");
        if (ProcessCount > 0) sb.AppendLine($"Процессов: {ProcessCount}");
        if (TotalAnalysisRuns > 0) sb.AppendLine($"Анализов проведено: {TotalAnalysisRuns}");
        return sb.ToString();
    }
}

public sealed record OrganizationKnowledgeUpdate
{
    public string? Industry { get; init; }
    public string? CompanySize { get; init; }
    public string? ErpSystems { get; init; }
    /// <summary>
    /// Nullable here, unlike in OrganizationKnowledge, so an update can carry no value for it.
    /// </summary>
    public int? ProcessMaturity { get; init; }
}
