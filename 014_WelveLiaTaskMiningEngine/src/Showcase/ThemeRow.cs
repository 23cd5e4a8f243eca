namespace WelveLia.TaskMining.Engine.Showcase;

/// <summary>A discovered Theme: a recurring, stable episode cluster.
/// Built by <see cref="TrainingRowsBuilder.ThemeRows"/>.</summary>
public sealed record ThemeRow(
    int LocalId,
    string Name,
    IReadOnlyList<int> ProcessLocalIds,
    int Support,
    int DistinctDays,
    double Coherence,
    string ObjectType,
    double TotalDurationSeconds,
    int AutomationPotential,
    IReadOnlyList<string> TopOperations);
