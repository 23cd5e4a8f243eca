using WelveLia.AI.Models.Intelligence;

namespace WelveLia.AI.Models.Graph;

/// <summary>
/// What the graph canvas shows of one discovery run: the run or a scenario/comparison graph, the
/// case filter and the included/excluded activities, variants and cases (empty: no filter).
/// </summary>
public sealed record GraphAnalysisSelection
{
    public Guid RunId { get; init; }
    public Guid? ScenarioId { get; init; }
    public bool Comparison { get; init; }
    public bool CompleteOnly { get; init; }
    public GraphAttributeFilterIntent? AttributeFilters { get; init; }
    public IReadOnlyList<string> IncludeActivities { get; init; } = [];
    public IReadOnlyList<string> ExcludeActivities { get; init; } = [];
    public IReadOnlyList<string> IncludeVariants { get; init; } = [];
    public IReadOnlyList<string> ExcludeVariants { get; init; } = [];
    public IReadOnlyList<string> IncludeCases { get; init; } = [];
    public IReadOnlyList<string> ExcludeCases { get; init; } = [];
}
