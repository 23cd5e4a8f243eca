namespace WelveLia.AI.Services.Discovery;

using WelveLia.AI.Models.Discovery;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Logical pipeline milestones. The mining engine's modules are
/// ordered for efficiency; users should see readiness in the pipeline's
/// natural dependency order.
/// </summary>
public static class DiscoveryMilestones
{
    public const string GraphReady = "GraphReady";
    public const string ConformanceReady = "ConformanceReady";
    public const string PerformanceReady = "PerformanceReady";
    public const string InsightsReady = "InsightsReady";
    public const string AutomationReady = "AutomationReady";

    /// <summary>
    /// All milestones in the order they are presented.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        GraphReady,
        ConformanceReady,
        PerformanceReady,
        InsightsReady,
        AutomationReady,
    ];

    /// <summary>
    /// Modules that must complete for a milestone to be reached.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> Modules =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal)
        {
            [GraphReady] = ["ProcessMining", "OcelMaterialization"],
            [ConformanceReady] = ["ConformanceChecking"],
            [PerformanceReady] = ["PerformanceMining", "CompletenessAnalysis", "KpiEvaluation"],
            [InsightsReady] = ["InsightGeneration"],
            [AutomationReady] = ["Implementation"],
        };

    /// <summary>
    /// Maps each milestone to the time its last required module completed.
    /// A milestone is omitted until all of its modules have a terminal result.
    /// On run completion, missing modules are treated as satisfied so
    /// dependency-skipped work does not leave a milestone permanently pending.
    /// <c>Failed</c> modules gate milestones so the UI can warn about
    /// partial progress.
    /// </summary>
    public static IReadOnlyDictionary<string, DateTime> Reached(
        IEnumerable<DiscoveryModuleResult> results,
        string runStatus,
        DateTime? completedAtUtc)
    {
        // Module names are matched ordinally. A duplicate ModuleName in results makes ToDictionary
        // throw ArgumentException.
        var byModule = results.ToDictionary(r => r.ModuleName, StringComparer.Ordinal);
        // The run status must equal the enum name exactly, so other casing of "Completed" does not
        // count as completed.
        var runCompleted = string.Equals(
            runStatus,
            DiscoveryStatus.Completed.ToString(),
            StringComparison.Ordinal);

        var reached = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        // The returned map carries no presentation order; callers use All for that.
        foreach (var (milestone, requiredModules) in Modules)
        {
            DateTime? lastCompleted = null;
            var allResolved = true;
            foreach (var module in requiredModules)
            {
                if (byModule.TryGetValue(module, out var result))
                {
                    // A present result that is not Completed, or has no timestamp, blocks the
                    // milestone even after the run completes. Only absent modules get the
                    // run-completion fallback.
                    if (result.Status != DiscoveryModuleStatus.Completed
                        || result.CompletedAtUtc is null)
                    {
                        allResolved = false;
                        break;
                    }

                    // Keeps the latest completion, e.g. modules done at 10:00 and 10:05 give
                    // 10:05.
                    lastCompleted = lastCompleted is null || result.CompletedAtUtc > lastCompleted
                        ? result.CompletedAtUtc
                        : lastCompleted;
                    continue;
                }

                // An absent module counts only when the run completed with a timestamp. The run's
                // completion time then stands in as that module's time.
                if (!runCompleted || completedAtUtc is null)
                {
                    allResolved = false;
                    break;
                }

                lastCompleted = lastCompleted is null || completedAtUtc > lastCompleted
                    ? completedAtUtc
                    : lastCompleted;
            }

            // A milestone with no required modules leaves lastCompleted null, so it is never
            // reached.
            if (allResolved && lastCompleted is { } ts)
                reached[milestone] = ts;
        }

        return reached;
    }
}
