namespace WelveLia.TaskMining.Models;

/// <summary>
/// String constants for optimization simulation direction grouping.
/// </summary>
/// <remarks>
/// String <c>direction</c> values allow extension without schema migration.
/// </remarks>
public static class OptimizationWorkloadDirections
{
    /// <summary>
    /// Renaming a value changes what is written and matched, unlike adding a new one.
    /// </summary>
    public const string Concentration = "concentration";

    public const string Backup = "backup";

    public const string Redistribution = "redistribution";
}
