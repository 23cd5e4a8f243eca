/*
 * Loads, for one run, how often each monitor executed each requested operation, then decides which
 * optimization directions the skew of that distribution supports. LoadAsync turns database rows
 * into one evidence record per operation. SupportsDirection and Directions test that record
 * against the threshold constants. Describe renders the same figures, plus the peer thresholds, as
 * Russian sentences, so changing a peer constant changes both the decision and its explanation.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.TaskMining.Models;
using WelveLia.TaskMining.Persistence;

namespace WelveLia.Services.TaskMining;

// Пороговая пара правил «Слабый сигнал показателей» раздела «Рекомендации».
// Предложения перераспределения и резервирования строятся не на среднем, а на
// перекосе распределения выполнений: значимым считается перекос, когда один
// монитор выполняет операцию существенно чаще остальных. Значения порогов
// показательны.
// Порог статистически подтверждённой зависимости (п. 6.16.4.1 Технического задания)
// отсюда не вытекает и не реализуется: он относится к линейной графической модели.
internal static class OptimizationDistributionSource
{
    /// <summary>
    /// The operation needs at least 20 counted executions in total, and its top monitor needs at
    /// least 5 distinct trace dates and an 80% share. The two peer constants decide which other
    /// monitors count as recurring performers.
    /// </summary>
    private const int MinimumOccurrences = 20;
    private const int MinimumPrimaryDays = 5;
    private const double MinimumPrimaryShare = 0.8;
    private const int MinimumPeerOccurrences = 5;
    private const int MinimumPeerDays = 3;

    public static async Task<Dictionary<int, OptimizationDistributionEvidence>> LoadAsync(
        TaskMiningDbContext context, int runId, IReadOnlyCollection<int> operationIds, CancellationToken cancellationToken)
    {
        // An empty id list returns an empty map without touching the database.
        if (operationIds.Count == 0)
        {
            return new Dictionary<int, OptimizationDistributionEvidence>();
        }

        // Подразделение операции — из паспорта (таблица операций), а подразделение
        // факта и монитора — из показателей. Пустое подразделение заменяется одной
        // общей меткой, чтобы сравнение требовало совпадения факта с операцией и монитором.
        var occurrences = context.TraceOperations.AsNoTracking()
            .Where(occurrence => occurrence.RunId == runId && operationIds.Contains(occurrence.OperationId));
        // Traces without a date are dropped, so every counted execution has a date for the day
        // count below.
        var traces = context.TraceTimes.AsNoTracking()
            .Where(trace => trace.RunId == runId && trace.TraceDate != null);
        var observations = occurrences
            .Join(traces, occurrence => new { occurrence.RunId, occurrence.TraceId }, trace => new { trace.RunId, trace.TraceId }, (occurrence, trace) => new { Occurrence = occurrence, Trace = trace })
            .Join(context.Recorders.AsNoTracking().Where(recorder => !recorder.IsDeleted), observation => observation.Trace.RecorderId,
                recorder => (int?)recorder.Id, (observation, recorder) => new { observation.Occurrence, observation.Trace, Recorder = recorder })
            .Join(context.Operations.AsNoTracking().Where(operation => operation.RunId == runId),
                observation => observation.Occurrence.OperationId, operation => operation.Id, (observation, operation) =>
                new
                {
                    observation.Occurrence.Id,
                    observation.Occurrence.OperationId,
                    RecorderId = observation.Recorder.Id,
                    observation.Trace.TraceDate,
                    OperationDepartment = string.IsNullOrEmpty(operation.Department) ? "NO_DEPARTMENT" : operation.Department,
                    TraceDepartment = string.IsNullOrEmpty(observation.Trace.Department) ? "NO_DEPARTMENT" : observation.Trace.Department,
                    RecorderDepartment = string.IsNullOrEmpty(observation.Recorder.Department) ? "NO_DEPARTMENT" : observation.Recorder.Department
                })
            .Where(observation => observation.OperationDepartment == observation.TraceDepartment)
            .Where(observation => observation.RecorderDepartment == observation.TraceDepartment)
            .Select(observation => new
            {
                observation.Id,
                observation.OperationId,
                observation.RecorderId,
                observation.TraceDate
            });

        // Distinct counts an occurrence once even if the joins yield it more than once. Days is
        // the number of distinct TraceDate values per operation and monitor, not a span between
        // dates.
        var rows = await observations.Distinct()
            .GroupBy(row => new { row.OperationId, row.RecorderId })
            .Select(group => new
            {
                group.Key.OperationId,
                group.Key.RecorderId,
                Occurrences = group.Count(),
                Days = group.Select(row => row.TraceDate).Distinct().Count()
            })
            .ToArrayAsync(cancellationToken);

        // Operations with no qualifying rows get no dictionary entry. Ranking is by execution
        // count, with ties going to the lower monitor id, so the primary monitor is deterministic.
        // ranked is never empty, because each group has at least one row.
        return rows.GroupBy(row => row.OperationId)
            .ToDictionary(group => group.Key, group =>
            {
                var ranked = group.OrderByDescending(row => row.Occurrences).ThenBy(row => row.RecorderId).ToArray();
                var primary = ranked[0];

                // Example: monitors with 18, 6 and 2 executions give 26 observed, 3 performers and
                // 18 on the primary. The 6-execution monitor counts as a recurring peer only if it
                // also appears on at least 3 dates.
                return new OptimizationDistributionEvidence(
                    ranked.Sum(row => row.Occurrences),
                    ranked.Length,
                    primary.Occurrences,
                    primary.Days,
                    ranked.Skip(1).Count(row => row.Occurrences >= MinimumPeerOccurrences && row.Days >= MinimumPeerDays));
            });
    }

    public static bool SupportsDirection(OptimizationDistributionEvidence? evidence, string direction)
    {
        // Слабый сигнал: недостаточно наблюдений или перекос выполнений слишком мал.
        if (evidence is null
            || evidence.ObservedOccurrences < MinimumOccurrences
            || evidence.PrimaryOccurrenceDays < MinimumPrimaryDays)
        {
            return false;
        }

        // Example: 20 of 25 executions on the primary gives 0.8 and passes, while 19 of 25 gives
        // 0.76 and fails. ObservedOccurrences is at least 20 here, so this never divides by zero.
        var primaryShare = (double)evidence.PrimaryOccurrences / evidence.ObservedOccurrences;
        if (primaryShare < MinimumPrimaryShare)
        {
            return false;
        }

        // Concentration and backup need only the skew. Redistribution also needs another monitor
        // that already performs the operation repeatedly. Any other direction string returns
        // false.
        return direction switch
        {
            "concentration" => true,
            "backup" => true,
            "redistribution" => evidence.OtherRecurringPerformers > 0,
            _ => false
        };
    }

    /// <summary>
    /// Returns the supported directions in this fixed order, or an empty array when the signal is
    /// weak.
    /// </summary>
    public static string[] Directions(OptimizationDistributionEvidence evidence) =>
        new[] { "concentration", "backup", "redistribution" }.Where(direction => SupportsDirection(evidence, direction)).ToArray();

    public static string[] Describe(OptimizationDistributionEvidence evidence)
    {
        // PrimarySharePercent comes from the evidence record. It is printed with at most one
        // decimal and a comma separator, so 76.92 becomes "76,9".
        var share = evidence.PrimarySharePercent.ToString("0.#", CultureInfo.GetCultureInfo("ru-RU"));
        return ["В наблюдениях этой операции зафиксировано " + evidence.ObservedOccurrences + " выполнений на " + evidence.PerformersCount + " мониторах.",
            "На один монитор приходится " + evidence.PrimaryOccurrences + " из " + evidence.ObservedOccurrences + " выполнений (" + share + "%), в " + evidence.PrimaryOccurrenceDays + " днях с этой операцией.",
            "Других мониторов с повторяющимися выполнениями этой же операции — " + evidence.OtherRecurringPerformers + " (не менее " + MinimumPeerOccurrences + " выполнений минимум в " + MinimumPeerDays + " днях)."];
    }
}
