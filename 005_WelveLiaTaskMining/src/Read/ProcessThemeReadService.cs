using Microsoft.EntityFrameworkCore;
using WelveLia.TaskMining.Orchestration;
using WelveLia.TaskMining.Persistence;
using WelveLia.TaskMining.Read.Dtos;

namespace WelveLia.TaskMining.Read;

/// <summary>Process themes of the selected epoch.</summary>
public class ProcessThemeReadService(TaskMiningDbContext context, ModelStore modelStore)
{
    /// <summary>
    /// Themes by automation potential (then local id); a department keeps the themes with an
    /// occurrence on one of its traces. Unnamed themes get a numbered label.
    /// </summary>
    public async Task<IReadOnlyList<ProcessThemeListItemDto>> GetListAsync(string? department, CancellationToken cancellationToken)
    {
        if (await modelStore.GetSelectedEpochRunIdAsync(cancellationToken) is not { } runId)
            return [];
        var themes = context.ProcessThemes.Where(theme => theme.RunId == runId);
        if (DepartmentFilter.Resolve(department) is { } filter)
        {
            var ids = context.ProcessThemeOccurrences.Where(o => o.RunId == runId)
                .Join(context.TraceTimes.Where(trace => trace.RunId == runId && trace.Department == filter),
                    o => o.TraceId, trace => trace.TraceId, (o, trace) => o.ProcessThemeId);
            themes = themes.Where(theme => ids.Contains(theme.Id));
        }
        var processCounts = await context.EpisodeProcesses
            .Where(process => process.RunId == runId && process.ThemeLocalId != null)
            .GroupBy(process => process.ThemeLocalId!.Value)
            .Select(group => new { group.Key, Count = group.Count() })
            .ToDictionaryAsync(group => group.Key, group => group.Count, cancellationToken);
        var rows = await themes.OrderByDescending(theme => theme.AutomationPotential).ThenBy(theme => theme.LocalId).ToListAsync(cancellationToken);
        return rows.Select(theme => new ProcessThemeListItemDto(
            theme.LocalId, theme.LlmName ?? $"Тема {theme.LocalId}", theme.ObjectType!, theme.AutomationPotential,
            theme.Support, theme.DistinctDays, theme.Coherence, theme.TotalDurationS,
            processCounts.GetValueOrDefault(theme.LocalId), theme.TopOperations)).ToList();
    }
}
