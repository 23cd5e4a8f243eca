/*
 * Root document of the statistics export: client and version identity, export time, and every
 * schema block. All members are required except the first registry export time.
 */
using System.Text.Json.Serialization;

namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema;

public readonly struct StatisticMetrics
{
    public required string ClientId { get; init; }
    public required string AppVersion { get; init; }
    public required DateTime ExportDate { get; init; }

    /// <summary>
    /// With System.Text.Json this property is written even when it is null, overriding any global
    /// ignore-null setting, so the key is always present.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public DateTime? FirstBusinessProcessRegistryExportedAt { get; init; }
    public required string CurrentMonitorVersion { get; init; }
    public required string CurrentAnalyticsVersion { get; init; }
    public required PropTemplateMetrics[] PropertyTemplates { get; init; }
    public required LevelsNotationsMetrics LevelsNotations { get; init; }
    public required OrgStructureMetrics OrgStructure { get; init; }
    public required DataSetsMetrics DataSets { get; init; }
    public required FileMetrics[] FileStorage { get; init; }
    public required ExternalLinkMetrics[] ExternalLinks { get; init; }
    public required AdministrationMetrics Administration { get; init; }
    public required ProcessMapsMetrics ProcessMaps { get; init; }

    public required RegulationTemplatesMetrics RegulationTemplates { get; init; }
    public required Dictionary<string, int> UiThemeDistribution { get; init; }
    public required Dictionary<string, int> UiLanguageDistribution { get; init; }
    /// <summary>
    /// Declared as IDictionary rather than Dictionary, so any dictionary implementation can be
    /// assigned. Its keys are timestamps.
    /// </summary>
    public required IDictionary<DateTime, string> VersionHistory { get; init; }
}
