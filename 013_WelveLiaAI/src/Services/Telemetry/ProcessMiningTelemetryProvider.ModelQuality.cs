/*
 * Collects risk-model quality figures, one for each business process that has a completed
 * discovery run with case-risk JSON. A first query loads only run metadata, and the latest run for
 * each process is picked in memory. A second query then fetches just those runs' JSON, which is
 * parsed for its Quality section.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Mining.Models.Risk;

namespace WelveLia.AI.Services.Telemetry;

/// <summary>
/// Собирает статистику процесс-майнинга, в том числе качество последней предсказательной модели.
/// </summary>
public sealed partial class ProcessMiningTelemetryProvider : IProcessMiningTelemetryProvider
{
    /// <summary>
    /// Возвращает качество последней риск-модели по каждому процессу: берётся
    /// самый свежий запуск пайплайна дискавери на процесс и парсится его CaseRiskJson.
    /// </summary>
    public async Task<IReadOnlyList<ModelQuality>> GetModelQualityAsync(CancellationToken cancellationToken)
    {
        var latestRuns = await dbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .Where(run => run.Status == DiscoveryStatusCompleted && run.CaseRiskJson != null)
            .Select(run => new { run.Id, run.BusinessProcessId, run.StartedAt })
            .ToListAsync(cancellationToken);

        if (latestRuns.Count == 0)
        {
            return [];
        }

        // For each process, keeps the run with the newest StartedAt. For example, runs started at
        // 10:00 and 12:00 for one process leave only the 12:00 run's id.
        var latestRunIds = latestRuns
            .GroupBy(run => run.BusinessProcessId)
            .Select(group => group.OrderByDescending(run => run.StartedAt).First().Id)
            .ToHashSet();

        var caseRiskJson = await dbContext.DiscoveryPipelineRuns
            .AsNoTracking()
            .Where(run => latestRunIds.Contains(run.Id))
            .Select(run => run.CaseRiskJson)
            .ToListAsync(cancellationToken);

        var quality = new List<ModelQuality>();

        // A payload without Quality adds nothing, and one that fails to parse is logged and
        // skipped, so the list can be shorter than the number of processes.
        foreach (var json in caseRiskJson)
        {
            try
            {
                var envelope = JsonSerializer.Deserialize<CaseRiskResult>(json!, ConditionJsonOptions);
                if (envelope?.Quality is { } qualityDto)
                {
                    quality.Add(qualityDto);
                }
            }
            catch (JsonException exception)
            {
                logger.LogWarning(exception, "Не удалось распарсить CaseRiskJson при сборе качества модели риска");
            }
        }

        return quality;
    }
}
