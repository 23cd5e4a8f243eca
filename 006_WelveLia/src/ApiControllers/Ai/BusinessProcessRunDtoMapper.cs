/*
 * Converts a stored discovery pipeline run into API response records: a performance view built
 * from a separate performance analysis, a summary view, and a details view that adds the signal
 * count and a per-module list. The summary and details views both parse the run's ModuleResults
 * through DiscoveryModuleResultsJson.Parse. They pass the resulting module map to ToMilestones, so
 * both report their milestones the same way. No state is shared between calls, and each method
 * maps only its arguments.
 */
using System.Text.Json;
using WelveLia.AI.Services.Discovery;

namespace WelveLia.ApiControllers.Ai;

internal static class BusinessProcessRunDtoMapper
{
    /// <summary>
    /// Every duration is exposed as fractional minutes through TimeSpan.TotalMinutes, so a median
    /// of 1 h 30 min becomes 90.0. Waiting and processing times stay null when an activity has
    /// none, while sojourn time is always filled.
    /// </summary>
    public static BusinessProcessPerformanceDto ToPerformance(AI.Models.Discovery.DiscoveryPipelineRun run, Mining.Models.PerformanceAnalysisResult performance) =>
        new(
            run.Id,
            run.BusinessProcessId,
            run.CompletedAt,
            new CaseDurationDto(
                performance.CaseDurations.Median.TotalMinutes,
                performance.CaseDurations.Avg.TotalMinutes,
                performance.CaseDurations.P90.TotalMinutes,
                performance.CaseDurations.P95.TotalMinutes,
                performance.CaseDurations.Min.TotalMinutes,
                performance.CaseDurations.Max.TotalMinutes,
                performance.CaseDurations.TotalCases),
            performance.ActivityPerformances
                .Select(activity => new ActivityPerformanceDto(
                    activity.Activity,
                    activity.AvgSojournTime.TotalMinutes,
                    activity.AvgWaitingTime?.TotalMinutes,
                    activity.AvgProcessingTime?.TotalMinutes,
                    activity.Count))
                .ToList());

    public static BusinessProcessRunSummaryDto ToSummary(AI.Models.Discovery.DiscoveryPipelineRun run)
    {
        // Module results are stored on the run in serialized form and parsed here into a map keyed
        // by string, which ToMilestones consumes.
        var modules = DiscoveryModuleResultsJson.Parse(run.ModuleResults);
        return new(
            run.Id,
            run.BusinessProcessId,
            run.Status,
            run.StartedAt,
            run.CompletedAt,
            run.DurationMs,
            run.TriggerSource.ToString(),
            run.TriggeredByUserId,
            run.ProcessName,
            run.DataSourceType,
            run.Error,
            ToMilestones(modules, run));
    }

    public static BusinessProcessRunDetailsDto ToDetails(AI.Models.Discovery.DiscoveryPipelineRun run)
    {
        var modules = DiscoveryModuleResultsJson.Parse(run.ModuleResults);
        // Modules are ordered by StartedAtUtc so the list reads in run order. Each status enum
        // name is camel-cased, which lowercases its first letter.
        return new(
            run.Id,
            run.BusinessProcessId,
            run.Status,
            run.StartedAt,
            run.CompletedAt,
            run.DurationMs,
            run.TriggerSource.ToString(),
            run.TriggeredByUserId,
            run.ProcessName,
            run.DataSourceType,
            run.SignalCount,
            run.Error,
            ToMilestones(modules, run),
            modules.Values
                .OrderBy(module => module.StartedAtUtc)
                .Select(module => new DiscoveryModuleResultDto(
                    module.ModuleName,
                    JsonNamingPolicy.CamelCase.ConvertName(module.Status.ToString()),
                    module.StartedAtUtc,
                    module.CompletedAtUtc,
                    module.DurationMs,
                    module.Error,
                    module.Summary))
                .ToList());
    }

    /// <summary>
    /// DiscoveryMilestones decides which milestones were reached from the modules, the run status
    /// and the completion time. Their keys are then camel-cased to match JSON naming, so a key
    /// named ModuleDone would be returned as moduleDone.
    /// </summary>
    private static IReadOnlyDictionary<string, DateTime> ToMilestones(IReadOnlyDictionary<string, AI.Models.Discovery.DiscoveryModuleResult> modules, AI.Models.Discovery.DiscoveryPipelineRun run)
        => DiscoveryMilestones.Reached(modules.Values, run.Status, run.CompletedAt)
            .ToDictionary(item => JsonNamingPolicy.CamelCase.ConvertName(item.Key), item => item.Value);
}
