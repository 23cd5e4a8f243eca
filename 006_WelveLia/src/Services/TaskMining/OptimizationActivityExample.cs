/*
 * Holds one activity span's time window, coverage percent, switch count and apps.
 */
namespace WelveLia.Services.TaskMining;

public sealed record OptimizationActivityExample(
    DateTime Start,
    DateTime End,
    double CoveragePercent,
    int Switches,
    IReadOnlyList<string> Apps);
