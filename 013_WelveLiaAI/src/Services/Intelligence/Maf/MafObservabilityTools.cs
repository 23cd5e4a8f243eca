/*
 * Exposes two functions that an AI agent can call, both bound to one business process. The first
 * is a read-only summary: it loads the process row, then counts the process's runs, failed runs,
 * unacknowledged alerts, active directives, active rules and recent insights. The second switches
 * the observation mode: it validates the mode, parses an optional resume time and hands the change
 * to the observability service. Both methods read BusinessProcessId (and the write also reads
 * ActorUserId) at call time, so whoever owns the instance must set these before the agent runs.
 * AsAITools wraps the two methods so that their Description attributes become the tool
 * descriptions the model sees.
 */
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.BusinessProcesses;
using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.BusinessProcesses;

namespace WelveLia.AI.Services.Intelligence.Maf;

/// <summary>
/// Tool-обёртка для <em>общего</em> наблюдения за бизнес-процессом (вне конкретного прогона pipeline).
/// Единая поверхность: read-обзор BP (режим наблюдения + активность: прогоны, ошибки, непросмотр.
/// алерты, активные директивы/правила) и переключение режима наблюдения.
/// <para>
/// Обёртка привязана к <see cref="BusinessProcess"/> и работает с его состоянием и сущностями
/// наблюдения (<see cref="ComparisonRuleAlert"/> / <see cref="PigDirective"/> / <see cref="ComparisonRule"/>).
/// </para>
/// </summary>
public sealed class MafObservabilityTools
{
    /// <summary>
    /// Both tools use this one context, and every query is awaited before the next one starts, so
    /// the context never runs two operations at once.
    /// </summary>
    private readonly AiDbContext _dbContext;
    /// <summary>
    /// Makes the actual mode change for SetObservability; this class only checks and converts the
    /// arguments before handing them over.
    /// </summary>
    private readonly BusinessProcessObservabilityService _observabilityService;
    private readonly ILogger<MafObservabilityTools> _logger;

    public MafObservabilityTools(
        AiDbContext dbContext,
        BusinessProcessObservabilityService observabilityService,
        ILogger<MafObservabilityTools> logger)
    {
        _dbContext = dbContext;
        _observabilityService = observabilityService;
        _logger = logger;
    }

    /// <summary>
    /// Контекст процесса для tool'ов. Устанавливает фабрика MAF-агента перед запуском.
    /// Не сериализуется в схему tool'а.
    /// </summary>
    public System.Guid BusinessProcessId { get; set; }

    /// <summary>
    /// «Актор» для write-tool'ов: id пользователя Studio, чьё решение принимается.
    /// </summary>
    public System.Guid ActorUserId { get; set; }

    /// <summary>
    /// Фабрики AITool для подключения к MAF-агенту.
    /// </summary>
    public System.Collections.Generic.IEnumerable<AITool> AsAITools()
    {
        // The factory builds the tool schema from the method signature and the Description
        // attributes; the CancellationToken parameter is supplied by the invoker rather than
        // exposed to the model.
        yield return AIFunctionFactory.Create(GetBusinessProcessOverview);
        yield return AIFunctionFactory.Create(SetObservability);
    }

    [Description("Получить сводку бизнес-процесса: режим наблюдения, последний прогон, счётчики (прогоны/ошибки/непросмотр. алерты/активные директивы/правила/недавние инсайты). Read-only, можно вызывать без подтверждения.")]
    public async Task<object> GetBusinessProcessOverview(CancellationToken cancellationToken = default)
    {
        var bpId = BusinessProcessId;
        // Guid.Empty means the context was never set, so the method fails at once instead of
        // querying for a process that cannot exist.
        if (bpId == System.Guid.Empty)
        {
            throw new System.InvalidOperationException("BusinessProcessId не установлен — фабрика агента должна задать его до запуска");
        }

        // Nothing is saved here, so no-tracking reads keep these entities out of the change
        // tracker of the shared context.
        var bp = await _dbContext.BusinessProcesses
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == bpId, cancellationToken)
            ?? throw new System.InvalidOperationException($"Бизнес-процесс {bpId} не найден");

        // Start of the lookback window. For example, DefaultWindowDays = 7 counts only runs
        // started and insights created in the last seven days; a value of 0 puts the start at the
        // current instant.
        var windowFrom = System.DateTime.UtcNow.AddDays(-bp.DefaultWindowDays);

        // Newest run by StartedAt, reduced to five columns; this is null when the process has no
        // runs, and the null is returned to the agent as-is.
        var lastRun = await _dbContext.DiscoveryPipelineRuns
            .AsNoTracking()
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

        int runCountInWindow = await _dbContext.DiscoveryPipelineRuns.CountAsync(
            run => run.BusinessProcessId == bpId && run.StartedAt >= windowFrom,
            cancellationToken);

        // Uses the same window as runCountInWindow plus a string match on "Failed", so this count
        // is always a subset of that total.
        int failedInWindow = await _dbContext.DiscoveryPipelineRuns.CountAsync(
            run => run.BusinessProcessId == bpId
                && run.StartedAt >= windowFrom
                && run.Status == "Failed",
            cancellationToken);

        // Alerts, directives and rules are counted over the whole history of the process; the time
        // window does not apply to them.
        int unseenAlerts = await _dbContext.ComparisonRuleAlerts.CountAsync(
            alert => alert.BusinessProcessId == bpId && !alert.Acknowledged,
            cancellationToken);

        int activeDirectives = await _dbContext.PigDirectives.CountAsync(
            directive => directive.BusinessProcessId == bpId && directive.Status == DirectiveStatus.Active,
            cancellationToken);

        int activeRules = await _dbContext.ComparisonRules.CountAsync(
            rule => rule.BusinessProcessId == bpId && rule.Status == "Active",
            cancellationToken);

        // Insights are linked to the process only through their ProcessMap. Dismissed insights and
        // insights suppressed by a rule are left out.
        int recentInsightsInWindow = await _dbContext.PigInsights.CountAsync(
            insight =>
                insight.ProcessMap.BusinessProcessId == bpId
                && insight.CreatedAt >= windowFrom
                && !insight.IsDismissed
                && insight.SuppressedByRuleId == null,
            cancellationToken);

        _logger.LogInformation(
            "MAF GetBusinessProcessOverview: BP={BusinessProcessId} mode={Mode} alerts={Alerts}",
            bpId, bp.Observability, unseenAlerts);

        // The property names of this anonymous object are the field names the agent sees once the
        // result is serialized.
        return new
        {
            businessProcessId = bp.Id,
            name = bp.Name,
            observability = bp.Observability,
            observabilityResumeAt = bp.ObservabilityResumeAt,
            observabilityReason = bp.ObservabilityReason,
            defaultWindowDays = bp.DefaultWindowDays,
            lastRun,
            runCountInWindow,
            failedRunCountInWindow = failedInWindow,
            unseenAlerts,
            activeDirectives,
            activeRules,
            recentInsightsInWindow
        };
    }

    [Description("Изменить режим наблюдения за бизнес-процессом (Off / Manual / Reactive / Continuous / Autonomous). Write-tool: требует явного подтверждения если режим не Autonomous. Off обязательно требует причину. AutoResumeAt опционален — если задан, режим автоматически вернётся к предыдущему по истечении.")]
    public async Task<object> SetObservability(
        [Description("Целевой режим: Off | Manual | Reactive | Continuous | Autonomous")] string mode,
        [Description("Причина смены — обязательна для Off, опциональна для остальных")] string? reason = null,
        [Description("Опциональная дата авто-возврата в формате ISO 8601 (UTC, должна быть в будущем)")] string? autoResumeAt = null,
        CancellationToken cancellationToken = default)
    {
        // Both properties are read once, so the check, the service call and the log all use the
        // same values.
        var bpId = BusinessProcessId;
        var actorUserId = ActorUserId;
        if (bpId == System.Guid.Empty)
        {
            throw new System.InvalidOperationException("BusinessProcessId не установлен");
        }

        // An invalid mode is rejected before any parsing or writing takes place, and the error
        // message lists the accepted values.
        if (!ObservabilityMode.All.Contains(mode))
        {
            throw new System.ArgumentException(
                $"Недопустимый mode '{mode}'. Ожидается один из: {string.Join(", ", ObservabilityMode.All)}");
        }

        System.DateTime? parsedAutoResume = null;
        if (!string.IsNullOrWhiteSpace(autoResumeAt))
        {
            // RoundtripKind keeps the zone information of the input. A value ending in Z stays
            // UTC, and a value with an offset such as +03:00 becomes local time that
            // ToUniversalTime shifts back to UTC. A value with no zone is treated as local time
            // when it is converted.
            if (!System.DateTime.TryParse(autoResumeAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
            {
                throw new System.ArgumentException("autoResumeAt не разобран как ISO 8601 date-time");
            }
            parsedAutoResume = parsed.ToUniversalTime();
        }

        // The literal "Agent" is passed along with the actor id, so the change is recorded as made
        // through this tool path.
        var updated = await _observabilityService.ChangeModeAsync(
            bpId, mode, actorUserId, reason, parsedAutoResume, "Agent", cancellationToken);

        _logger.LogInformation(
            "MAF SetObservability: BP={BusinessProcessId} → {Mode} (actor={ActorUserId})",
            bpId, mode, actorUserId);

        // The result reflects the entity returned by the service, not just an echo of the
        // requested mode.
        return new { ok = true, observability = updated.Observability, observabilityReason = updated.ObservabilityReason };
    }
}
