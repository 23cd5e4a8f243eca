/*
 * Builds a forward load forecast for the business process once mining has finished and leaves it
 * in the discovery context under "forecast.forward". It needs case risks already stored under
 * "risk.cases" and returns early without them, while the throughput series from the performance
 * analysis is optional. The horizon comes from the process's default window and the SLA from its
 * case-duration KPI targets, both read from the database before the forecast service is called. No
 * signals are emitted, so later modules see the result only through the shared context.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Discovery;
using WelveLia.Mining.Abstractions;
using WelveLia.Mining.Models;
using WelveLia.Mining.Models.Risk;

namespace WelveLia.AI.Services.Discovery.Modules;

/// <summary>
/// Прогноз нагрузки на горизонт: экстраполяция потока, узкое место, нарушения SLA,
/// часы под риском впереди. Реагирует на MiningCompleted; результат — <c>forecast.forward</c>.
/// </summary>
public sealed class ForwardForecastModule(AiDbContext dbContext, IForwardForecastService forwardForecastService)
    : IDiscoveryModule
{
    public string Name => "ForwardForecast";
    public string Purpose => "Прогноз нагрузки на горизонт: узкое место, нарушения SLA, часы под риском впереди";

    public IReadOnlyList<string> ReactsTo => ["MiningCompleted"];
    public IReadOnlyList<string> Produces => [];

    public async Task<IReadOnlyList<Signal>> ProcessAsync(
        Signal signal, DiscoveryContext context, CancellationToken cancellationToken)
    {
        var caseRisk = context.Get<CaseRiskResult>("risk.cases");

        // With no risk result or zero cases, nothing is computed and "forecast.forward" stays
        // unset for later readers.
        if (caseRisk is null || caseRisk.Cases.Count == 0)
        {
            return [];
        }

        var analysis = context.Get<PerformanceAnalysisResult>("mining.performanceAnalysis");
        // A missing analysis or series becomes an empty throughput list rather than null, so the
        // forecast service always receives a collection.
        var throughput = analysis?.ThroughputSeries ?? [];

        var horizonDays = await dbContext.BusinessProcesses
            .Where(process => process.Id == context.BusinessProcessId)
            .Select(process => process.DefaultWindowDays)
            .FirstOrDefaultAsync(cancellationToken);

        // A window of zero days or less is replaced by a 30-day horizon.
        if (horizonDays <= 0)
        {
            horizonDays = 30;
        }

        // When several case-duration targets exist, the lowest one is used. With none, null (no SLA)
        // is passed on.
        var slaTarget = await dbContext.BusinessProcessKpiTargets
            .Where(target => target.BusinessProcessId == context.BusinessProcessId
                             && target.Kind == "case-duration")
            .Select(target => (double?)target.TargetValue)
            .OrderBy(value => value)
            .FirstOrDefaultAsync(cancellationToken);

        // The SLA argument is null when the process has no case-duration target, because the query
        // projects to double? before taking the first value.
        var forecast = forwardForecastService.Forecast(caseRisk.Cases, throughput, slaTarget, horizonDays);

        context.Set("forecast.forward", forecast);

        return [];
    }
}
