/*
 * Holds the shapes used to read insights back from a language model: a wrapper with an Insights
 * array, one DTO per insight, and category name constants alongside. Every DTO string and array
 * defaults to empty, so a reply that omits a field still yields a usable object; only
 * RelatedEntity may stay null.
 */
using WelveLia.AI.Models.Graph;

namespace WelveLia.AI.Services.Discovery.Modules;

/// <summary>
/// Константы категорий для инсайтов, используемых в Discovery/Insight pipeline.
/// </summary>
public static class InsightCategory
{
    public const string ProcessHealth = "ProcessHealth";
    public const string AnomalyExplanation = "AnomalyExplanation";
    public const string VariantInsight = "VariantInsight";
    public const string Recommendation = "Recommendation";
    public const string ResourceInteraction = "ResourceInteraction";
    public const string Collaboration = "Collaboration";
    public const string SegregationOfDuties = "SegregationOfDuties";

    /// <summary>Стандартные категории инсайтов.</summary>
    public static readonly HashSet<string> All = new()
    {
        ProcessHealth,
        AnomalyExplanation,
        VariantInsight,
        Recommendation
    };
}

public sealed class InsightResponseWrapper
{
    public InsightDto[] Insights { get; set; } = [];
}


public sealed class InsightDto
{
    public string Category { get; set; } = "";   // "ProcessHealth", "AnomalyExplanation", "VariantInsight", "Recommendation"
    public string Severity { get; set; } = "";   // "Info", "Warning", "Critical"
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string[] Recommendations { get; set; } = [];
    public string? RelatedEntity { get; set; }
}
