using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.BusinessProcesses;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.BusinessProcesses;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Comparison.Monitoring;

/// <summary>
/// Запуск сверки одного процесса: пара «реальность(окно лога) ↔ эталон(BPMN-карта)».
///
/// Реальность — срез лога за выбранное окно, собранный <see cref="SnapshotBuilder.BuildFromTraces"/>.
///
/// Эталон — BPMN-снапшот карты, привязанной к процессу
/// (BusinessProcess.IntentMapId), build'ится через <see cref="BpmnSnapshotBuilder"/>.
///
/// Сверка — через <see cref="BpmnConformanceService"/>: реальный лог сравнивается с эталонным BPMN.
///
/// Окно определяется резолвером скоупа (явный диапазон или окно завершённого прогона);
/// при отсутствии окна — ошибка с понятным сообщением.
/// </summary>
public sealed class ConformanceRunService(
    AiDbContext dbContext,
    BpmnSnapshotBuilder bpmnSnapshotBuilder,
    SnapshotBuilder snapshotBuilder,
    OcelWindowTraceReader windowTraceReader,
    BpmnConformanceService conformanceService,
    IAnalysisScopeResolver analysisScopeResolver,
    ILogger<ConformanceRunService> logger)
{
    /// <summary>Запускает сверку пары для процесса; окно — явный диапазон или скоуп, чтение окна — в режиме <paramref name="mode"/>.</summary>
    public async Task<ConformanceRunOutcome> RunAsync(
        Guid businessProcessId, DateTime? fromUtc, DateTime? toUtc, CancellationToken cancellationToken,
        PeriodScopeMode mode = PeriodScopeMode.Batch)
    {
        var process = await dbContext.BusinessProcesses
            .FirstOrDefaultAsync(item => item.Id == businessProcessId, cancellationToken);
        if (process is null)
            return Fail("Бизнес-процесс не найден.");

        // Эталон — BPMN-карта процесса; без неё сверять не с чем.
        if (process.IntentMapId is null || process.IntentMapId == Guid.Empty)
            return Fail("У процесса не задана BPMN-карта намерения (intentMapId) — задайте её на вкладке «Скоуп».");

        // Реальность — окно лога, согласованное со скоупом.
        var scope = await analysisScopeResolver.ResolveAsync(businessProcessId, fromUtc, toUtc, cancellationToken);
        if (!scope.HasWindow)
            return Fail("Нет завершённого прогона с данными — сначала запустите анализ процесса.");

        // The null-forgiving reads rely on HasWindow meaning that both From and To are set.
        var from = scope.From!.Value;
        var to = scope.To!.Value;
        // Equal bounds are rejected as well, since such a window holds no time span.
        if (from >= to)
            return Fail("Окно задано некорректно: начало не раньше конца.");

        // Реальность — окно лога, прочитанное в активном режиме.
        var window = await windowTraceReader.ReadWindowAsync(
            businessProcessId, from, to, cancellationToken, mode);
        // The traces may be a truncated read of the window; IsTruncated is passed into the
        // snapshot so the snapshot carries it.
        var traces = window.Traces;
        // An empty window fails before any snapshot is created, so nothing is added to the
        // context.
        if (traces.Count == 0)
            return Fail($"В окне {from:yyyy-MM-dd}..{to:yyyy-MM-dd} нет событий — нечего сверять с эталоном.");

        // Снимаем срез окна в набор трассировок.
        var logSnapshot = snapshotBuilder.BuildFromTraces(
            businessProcessId,
            $"Реальность {from:yyyy-MM-dd}..{to:yyyy-MM-dd}",
            "time-window",
            traces,
            window.IsTruncated,
            from, to, null);
        // The log snapshot is only tracked here and is written together with the BPMN snapshot, so
        // if the BPMN build fails the method returns before either is saved.
        dbContext.ProcessSnapshots.Add(logSnapshot);

        // Эталон — BPMN-снапшот карты процесса.
        BpmnSnapshotResult bpmn;
        // Only InvalidOperationException becomes an error outcome; any other exception from the
        // BPMN build propagates to the caller.
        try
        {
            // Value is non-null here because a missing or empty IntentMapId already returned
            // above.
            bpmn = await bpmnSnapshotBuilder.BuildAsync(
                businessProcessId, "Эталон (BPMN)", process.IntentMapId.Value, asOf: null, cancellationToken: cancellationToken);
        }
        catch (InvalidOperationException exception)
        {
            return Fail($"Не удалось построить BPMN-снапшот карты {process.IntentMapId}: {exception.Message}");
        }
        dbContext.ProcessSnapshots.Add(bpmn.Snapshot);
        // Both snapshots must be saved before the check, because CheckAsync receives them only by
        // their ids.
        await dbContext.SaveChangesAsync(cancellationToken);

        // Сверка.
        var check = await conformanceService.CheckAsync(
            bpmn.Snapshot.Id, logSnapshot.Id, cancellationToken);

        logger.LogInformation(
            "ConformanceRun BP={BusinessProcessId} map={IntentMapId}: Status={Status}, Fitness={Fitness:F3}, traces={TraceCount}, bpmnActivities={ActivityCount}",
            businessProcessId, process.IntentMapId, check.Status, check.Fitness, traces.Count, bpmn.ActivityPaths.Count);

        return new ConformanceRunOutcome(true, null, new ConformanceRunResponse(
            businessProcessId,
            process.IntentMapId.Value,
            bpmn.Snapshot.Id,
            logSnapshot.Id,
            from,
            to,
            traces.Count,
            bpmn.ActivityPaths.Count,
            check.Fitness,
            check.Precision,
            check.DeviationCount,
            check.VariantCount,
            check.AlignmentCoverage,
            check.Status,
            check.DeviationsJson,
            check.DiagnosticsJson,
            check.CompleteFitness,
            check.CompleteCaseCount,
            check.IncompleteCaseCount));
    }

    private static ConformanceRunOutcome Fail(string error) => new(false, error, null);
}

/// <summary>
/// Ok true always comes with a Result and a null Error; Fail always gives Ok false, a message and a
/// null Result.
/// </summary>
public sealed record ConformanceRunOutcome(bool Ok, string? Error, ConformanceRunResponse? Result);

/// <summary>Краткий итог сверки пары «лог ↔ карта» — для ответа API и логов.</summary>
public sealed record ConformanceRunResponse(
    Guid BusinessProcessId,
    Guid IntentMapId,
    Guid BpmnSnapshotId,
    Guid LogSnapshotId,
    DateTime WindowFrom,
    DateTime WindowTo,
    int TraceCount,
    int BpmnActivityCount,
    double Fitness,
    double Precision,
    int DeviationCount,
    int VariantCount,
    double AlignmentCoverage,
    string Status,
    string DeviationsJson,
    string DiagnosticsJson,
    double? CompleteFitness,
    int? CompleteCaseCount,
    int? IncompleteCaseCount);
