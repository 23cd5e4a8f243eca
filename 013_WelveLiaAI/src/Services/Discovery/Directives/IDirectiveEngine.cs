using WelveLia.AI.Models.Graph;
using WelveLia.AI.Services.Discovery.Models;

namespace WelveLia.AI.Services.Discovery.Directives;

/// <summary>
/// Engine for compiling and evaluating intent directives.
/// </summary>
public interface IDirectiveEngine
{
    /// <summary>
    /// Compiles a natural language directive into structured conditions using LLM.
    /// </summary>
    Task<DirectiveCompilationResult> CompileAsync(
        long projectId,
        string naturalLanguageIntent,
        string? reactsToSignal,
        CancellationToken cancellationToken);

    /// <summary>
    /// Evaluates all active directives for a project against a DiscoveryContext.
    /// Returns triggered directives with reasoning.
    /// </summary>
    Task<IReadOnlyList<EvaluatedDirective>> EvaluateAsync(
        long projectId,
        EvaluationContext context,
        CancellationToken cancellationToken);
}

/// <summary>
/// Context assembled from a completed DiscoveryContext for directive evaluation.
/// </summary>
public record EvaluationContext
{
    /// <summary>
    /// A null DriftReport means no drift data. The collections default to empty so evaluation can
    /// iterate them without null checks.
    /// </summary>
    public DriftReport? DriftReport { get; init; }
    public IReadOnlyList<PigAnomaly> Anomalies { get; init; } = Array.Empty<PigAnomaly>();
    public IReadOnlyList<PigProcessStep> Steps { get; init; } = Array.Empty<PigProcessStep>();
    public IReadOnlyList<PigProcessVariant> Variants { get; init; } = Array.Empty<PigProcessVariant>();
    public IReadOnlyList<PigInsight> RecentInsights { get; init; } = Array.Empty<PigInsight>();
    public long ProjectId { get; init; }
    public Guid DiscoveryContextId { get; init; }
}

/// <summary>
/// Result of LLM compilation of a natural language directive.
/// </summary>
public record DirectiveCompilationResult(
    bool Success,
    string? Name = null,
    string? Description = null,
    DirectiveCondition[] Conditions = null,
    string? ReactsToSignal = null,
    string? ErrorMessage = null);

/// <summary>A directive that fired, with the reasoning why.</summary>
public record EvaluatedDirective(PigDirective Directive, string Reasoning);

/// <summary>
/// DTO for the LLM JSON response (durations as ISO 8601).
/// </summary>
public sealed class CompiledDirectiveDto
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public CompiledConditionDto[] Conditions { get; set; } = Array.Empty<CompiledConditionDto>();
    /// <summary>
    /// When the model's JSON omits the signal, the directive reacts to "AnomaliesFound".
    /// </summary>
    public string ReactsToSignal { get; set; } = "AnomaliesFound";
}

public sealed class CompiledConditionDto
{
    public string Field { get; set; } = "";
    public string Operator { get; set; } = "";
    /// <summary>
    /// Value stays text for every field type. Durations arrive in ISO 8601 form such as PT1H30M,
    /// and numbers arrive as their text, such as "0.3".
    /// </summary>
    public string Value { get; set; } = "";
}

/// <summary>
/// Evaluation result for a single directive against a context.
/// </summary>
public record DirectiveEvalResult(bool Triggered, string Reasoning);
