using Microsoft.EntityFrameworkCore;
using WelveLia.TaskMining.Models;
using WelveLia.TaskMining.Orchestration;
using WelveLia.TaskMining.Persistence;

namespace WelveLia.TaskMining.Read;

/// <summary>An application seen in the current epoch's operations, with how often it occurs.</summary>
public record BlacklistCandidate(string ProcessName, int OccurrenceCount);

/// <summary>
/// Process-search settings: the applications whose events are not processed and the first day of
/// the processing window.
/// </summary>
public class SearchSettingsService(TaskMiningDbContext context, ModelStore modelStore)
{
    /// <summary>Candidate count used when the caller gives none (0 or less).</summary>
    public const int DefaultCandidateLimit = 50;

    /// <summary>Window start used until one is set: 30 days before today (UTC).</summary>
    public const int DefaultWindowDays = 30;

    public async Task<IReadOnlyList<string>> GetBlacklistAsync(CancellationToken cancellationToken) =>
        await context.ExcludedApplications.OrderBy(a => a.ProcessName).Select(a => a.ProcessName).ToListAsync(cancellationToken);

    /// <summary>Replaces the whole list; names are trimmed, blanks and repeats (any case) dropped.</summary>
    public async Task ReplaceBlacklistAsync(IReadOnlyList<string> processNames, CancellationToken cancellationToken)
    {
        var now = DateTime.UtcNow;
        context.ExcludedApplications.RemoveRange(await context.ExcludedApplications.ToListAsync(cancellationToken));
        context.ExcludedApplications.AddRange(processNames
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(name => new ExcludedApplication { ProcessName = name, CreatedAt = now }));
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Applications of the selected epoch's operation occurrences, most frequent first, leaving out
    /// those already excluded.
    /// </summary>
    public async Task<IReadOnlyList<BlacklistCandidate>> GetCandidatesAsync(int limit, CancellationToken cancellationToken)
    {
        if (await modelStore.GetSelectedEpochRunIdAsync(cancellationToken) is not { } runId)
            return [];
        var excluded = context.ExcludedApplications.Select(a => a.ProcessName);
        return await context.TraceOperations
            .Where(row => row.RunId == runId && row.App != null && row.App != "" && !excluded.Contains(row.App))
            .GroupBy(row => row.App!)
            .OrderByDescending(group => group.Count()).ThenBy(group => group.Key)
            .Take(limit > 0 ? limit : DefaultCandidateLimit)
            .Select(group => new BlacklistCandidate(group.Key, group.Count()))
            .ToListAsync(cancellationToken);
    }

    public async Task<DateOnly> GetProcessingStartAsync(CancellationToken cancellationToken) =>
        await context.ProcessingStarts.OrderByDescending(r => r.UpdatedAt).Select(r => (DateOnly?)r.StartDate).FirstOrDefaultAsync(cancellationToken)
            ?? DateOnly.FromDateTime(DateTime.UtcNow).AddDays(-DefaultWindowDays);

    /// <summary>Keeps one row: the saved start date.</summary>
    public async Task SetProcessingStartAsync(DateOnly startDate, CancellationToken cancellationToken)
    {
        var row = await context.ProcessingStarts.OrderByDescending(r => r.UpdatedAt).FirstOrDefaultAsync(cancellationToken);
        if (row is null)
            context.ProcessingStarts.Add(row = new ProcessingStartRecord());
        row.StartDate = startDate;
        row.UpdatedAt = DateTime.UtcNow;
        await context.SaveChangesAsync(cancellationToken);
    }
}
