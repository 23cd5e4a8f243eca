/*
 * Works out the time window for analysing one business process. It combines the caller's optional
 * bounds, the process's default window length and the data span of its most recently started
 * discovery run. A missing start is inferred by counting back from the end and is clamped to the
 * data span's start. The result also records how the end was anchored.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Models.BusinessProcesses;
using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Persistence;

namespace WelveLia.AI.Services.BusinessProcesses;

public sealed class AnalysisScopeResolver(AiDbContext dbContext) : IAnalysisScopeResolver
{
    public async Task<AnalysisScope> ResolveAsync(
        Guid businessProcessId,
        DateTime? from,
        DateTime? to,
        CancellationToken cancellationToken = default)
    {
        // A missing process falls back to 30 days, and a stored value of zero or less is raised to
        // 1. The await binds before ??, so the fallback applies to the query result.
        var defaultWindowDays = Math.Max(
            1,
            await dbContext.BusinessProcesses
                .AsNoTracking()
                .Where(process => process.Id == businessProcessId)
                .Select(process => (int?)process.DefaultWindowDays)
                .FirstOrDefaultAsync(cancellationToken) ?? 30);

        // Only runs with a known span end count; the newest by start time wins even if its span
        // start is null.
        var latestSpan = await dbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .Where(run => run.BusinessProcessId == businessProcessId && run.DataSpanEndUtc != null)
            .OrderByDescending(run => run.StartedAt)
            .Select(run => new
            {
                run.DataSpanStartUtc,
                run.DataSpanEndUtc
            })
            .FirstOrDefaultAsync(cancellationToken);

        var dataSpanStart = latestSpan?.DataSpanStartUtc;
        var dataSpanEnd = latestSpan?.DataSpanEndUtc;
        // An explicit end beats the data span end; with neither, the scope stays open-ended and no
        // start is inferred.
        var anchorEnd = to ?? dataSpanEnd;
        var inferredFrom = from;

        if (inferredFrom is null && anchorEnd is { } resolvedEnd)
        {
            var computedFrom = resolvedEnd.AddDays(-defaultWindowDays);
            // Example: span ends at day 100 with a 30-day window, giving day 70; if the span
            // starts at day 80, the start becomes 80.
            if (dataSpanStart is { } resolvedStart && computedFrom < resolvedStart)
            {
                computedFrom = resolvedStart;
            }

            inferredFrom = computedFrom;
        }

        // Explicit if either bound was given, even when the end itself came from the data span.
        return new AnalysisScope(
            inferredFrom,
            anchorEnd,
            dataSpanStart,
            dataSpanEnd,
            defaultWindowDays,
            from is not null || to is not null
                ? AnalysisAnchor.Explicit
                : anchorEnd is null
                    ? AnalysisAnchor.Unanchored
                    : AnalysisAnchor.DataSpanEnd);
    }
}
