/*
 * Exposes three read-only database queries as AI tools that an agent can call while investigating
 * one business process. A caller sets BusinessProcessId on the instance and registers the
 * functions from AsAITools. Each tool reads that shared property at call time and throws if it is
 * still Guid.Empty. AIFunctionFactory uses the Description attributes on the methods and
 * parameters to describe each tool and its arguments to the model. Every query uses AsNoTracking
 * and projects into anonymous objects, which are returned to the agent as the tool result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.Intelligence.Maf;

/// <summary>
/// MAF-инструменты read-only доступа к снимкам и артефактам бизнес-процесса.
/// </summary>
public sealed class MafRcaTools
{
    /// <summary>
    /// All three tools share this one context, and EF Core does not allow overlapping async
    /// operations on a single context, so tool calls on one instance must not run in parallel.
    /// </summary>
    private readonly AiDbContext _db;
    private readonly ILogger<MafRcaTools> _logger;

    public MafRcaTools(AiDbContext dbContext, ILogger<MafRcaTools> logger)
    {
        _db = dbContext;
        _logger = logger;
    }

    /// <summary>
    /// Идентификатор BP, для которого выполняются инструменты.
    /// </summary>
    public Guid BusinessProcessId { get; set; }

    /// <summary>Возвращает набор AIFunction для регистрации в Microsoft.Agents.AI агенте.</summary>
    public IEnumerable<AITool> AsAITools()
    {
        // The delegates are bound to this instance, so a BusinessProcessId set after registration
        // still applies. A CancellationToken parameter is supplied by the invocation and is not
        // presented to the model as an argument.
        yield return AIFunctionFactory.Create(GetProcessState);
        yield return AIFunctionFactory.Create(GetDriftReport);
        yield return AIFunctionFactory.Create(ListRecentAlerts);
    }

    [Description("Получить текущее состояние бизнес-процесса: последний снимок анализа (conformance fitness, медианное время, P95, топ узких мест), последний прогон pipeline и метаданные. Используй как стартовую точку расследования.")]
    public async Task<object> GetProcessState(CancellationToken cancellationToken = default)
    {
        // The property is copied into a local so that every query in this call uses the same id,
        // even if the property is reassigned during an await.
        var bpId = BusinessProcessId;
        if (bpId == Guid.Empty)
            throw new InvalidOperationException("BusinessProcessId не установлен");

        // If no row matches, FirstOrDefault gives null, which becomes an empty string. A missing
        // process and a process with an empty name therefore both fail the check below.
        var processName = await _db.BusinessProcesses.AsNoTracking()
            .Where(bp => bp.Id == bpId)
            .Select(bp => bp.Name)
            .FirstOrDefaultAsync(cancellationToken) ?? string.Empty;

        if (string.IsNullOrEmpty(processName))
            throw new InvalidOperationException($"Бизнес-процесс {bpId} не найден");

        // Snapshots are matched by process name, not by id, so the name must match exactly. The
        // newest one by AnalyzedAt is used, and it may be null.
        var snapshot = await _db.AnalysisSnapshots.AsNoTracking()
            .Where(snap => snap.ProcessName == processName)
            .OrderByDescending(snap => snap.AnalyzedAt)
            .FirstOrDefaultAsync(cancellationToken);

        // A missing snapshot gives snapshot = null in the result rather than an error. Cycle times
        // become seconds: for example, a 90-minute median gives 5400, and a null TimeSpan stays
        // null.
        var snapshotSummary = snapshot is null ? null : new
        {
            SnapshotId = snapshot.Id,
            analyzedAt = snapshot.AnalyzedAt,
            dataPeriodFrom = snapshot.DataPeriodFrom,
            dataPeriodTo = snapshot.DataPeriodTo,
            dataSourceType = snapshot.DataSourceType,
            totalCases = snapshot.TotalCases,
            totalVariants = snapshot.TotalVariants,
            conformanceFitness = snapshot.ConformanceFitness,
            medianCycleTimeSeconds = snapshot.MedianCycleTime?.TotalSeconds,
            p95CycleTimeSeconds = snapshot.P95CycleTime?.TotalSeconds,
            driftDistance = snapshot.DriftDistance,
            bottlenecks = snapshot.Bottlenecks
        };

        // Picks the most recently started pipeline run for this process id. If there are no runs,
        // lastDiscoveryRun is null.
        var recentRun = await _db.DiscoveryPipelineRuns.AsNoTracking()
            .Where(run => run.BusinessProcessId == bpId)
            .OrderByDescending(run => run.StartedAt)
            .Select(run => new
            {
                run.Id,
                run.Status,
                run.StartedAt,
                run.CompletedAt,
                run.DurationMs
            })
            .FirstOrDefaultAsync(cancellationToken);

        var result = new
        {
            BusinessProcessId = bpId,
            BusinessProcessName = processName,
            snapshot = snapshotSummary,
            lastDiscoveryRun = recentRun
        };

        _logger.LogInformation("MAF GetProcessState: BP={BusinessProcessId} name={ProcessName} hasSnapshot={HasSnapshot}",
            bpId, processName, snapshotSummary is not null);

        return result;
    }

    [Description("Получить последний отчёт о дрифте процесса: структурный (новые/исчезнувшие пути), частотный (изменение распределения), производительный (изменение времени). Score 0..1, где >0.3 — заметный дрифт.")]
    public async Task<object> GetDriftReport(CancellationToken cancellationToken = default)
    {
        var bpId = BusinessProcessId;
        if (bpId == Guid.Empty)
            throw new InvalidOperationException("BusinessProcessId не установлен");

        // Only the newest report by CreatedAt is returned. Its three scores are passed through
        // separately, not combined.
        var row = await _db.PigDriftReports.AsNoTracking()
            .Where(drift => drift.BusinessProcessId == bpId)
            .OrderByDescending(drift => drift.CreatedAt)
            .Select(drift => new
            {
                drift.Id,
                drift.IsBaseline,
                drift.StructuralDriftScore,
                drift.FrequencyDriftScore,
                drift.PerformanceDriftScore,
                drift.Details,
                drift.CreatedAt
            })
            .FirstOrDefaultAsync(cancellationToken);

        // When there are no reports, a marker object is returned instead of throwing, so the agent
        // still gets a usable answer.
        if (row is null)
        {
            _logger.LogInformation("MAF GetDriftReport: BP={BusinessProcessId} нет отчётов", bpId);
            return new { Available = false, Reason = "Ни одного drift-отчёта пока нет" };
        }

        return row;
    }

    [Description("Получить список последних алертов мониторинга. Каждый alert содержит severity, title, body (описание), timestamp и id. Используй чтобы понять конкретные симптомы — какие правила сработали и когда.")]
    public async Task<object> ListRecentAlerts(
        [Description("Максимум алертов в ответе (1..50). По умолчанию 10.")] int limit = 10,
        [Description("Только непросмотренные. По умолчанию true.")] bool onlyUnacknowledged = true,
        CancellationToken cancellationToken = default)
    {
        var bpId = BusinessProcessId;
        if (bpId == Guid.Empty)
            throw new InvalidOperationException("BusinessProcessId не установлен");

        // Brings any requested value into range: for example, 0 or -5 become 1, and 200 becomes
        // 50.
        limit = Math.Clamp(limit, 1, 50);

        IQueryable<ComparisonRuleAlert> query = _db.ComparisonRuleAlerts.AsNoTracking()
            .Where(alert => alert.BusinessProcessId == bpId);

        // When false, acknowledged alerts are included as well.
        if (onlyUnacknowledged)
            query = query.Where(alert => !alert.Acknowledged);

        // Sorting comes before Take, so the result holds the newest alerts: with limit 10 and 25
        // matching alerts, the 10 most recently triggered are returned.
        var alerts = await query
            .OrderByDescending(alert => alert.TriggeredAt)
            .Take(limit)
            .Select(alert => new
            {
                alert.Id,
                alert.Severity,
                alert.Title,
                alert.Body,
                alert.TriggeredAt,
                alert.Acknowledged,
                alert.ComparisonRuleId
            })
            .ToListAsync(cancellationToken);

        _logger.LogInformation("MAF ListRecentAlerts: BP={BusinessProcessId} returned={Count} (onlyUnacknowledged={OnlyUnack})",
            bpId, alerts.Count, onlyUnacknowledged.ToString(CultureInfo.InvariantCulture));

        // An empty match gives Count 0 and an empty list rather than an error.
        return new { Count = alerts.Count, Alerts = alerts };
    }
}
