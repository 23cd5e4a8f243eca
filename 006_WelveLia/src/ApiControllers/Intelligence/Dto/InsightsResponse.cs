using WelveLia.AI.Models.Discovery;

namespace WelveLia.ApiControllers.Intelligence.Dto;

/// <summary>JSON contract of the insights endpoint.</summary>
public static class InsightsResponse
{
    public static object FromRecord(IReadOnlyList<DiscoveryModuleResult> insights, long? layoutRevision) => new
    {
        insights = insights.Select(item => new
        {
            module = item.ModuleName,
            status = item.Status.ToString(),
            startedAtUtc = item.StartedAtUtc,
            completedAtUtc = item.CompletedAtUtc,
            durationMs = item.DurationMs,
            error = item.Error,
            summary = item.Summary
        }),
        layoutRevision
    };
}
