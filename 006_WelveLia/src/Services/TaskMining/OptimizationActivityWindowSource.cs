/*
 * Loads, for one run and a set of operation ids, the most recent activity windows of each
 * operation, keyed by operation id. Occurrences with a positive duration and a recorded trace are
 * paired with operations of the same id and department. Both queries are combined so the database
 * picks up to SampleLimit windows per operation in one round trip.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.TaskMining.Models;
using WelveLia.TaskMining.Persistence;

namespace WelveLia.Services.TaskMining;

internal static class OptimizationActivityWindowSource
{
    /// <summary>
    /// Cap applied per operation, not to the whole result.
    /// </summary>
    private const int SampleLimit = 100;

    public static async Task<ILookup<int, OptimizationActivityWindow>> LoadAsync(
        TaskMiningDbContext context,
        int runId,
        IReadOnlyCollection<int> operationIds,
        CancellationToken cancellationToken)
    {
        // An empty id set returns an empty lookup without touching the database.
        if (operationIds.Count == 0)
            return Enumerable.Empty<OptimizationActivityWindow>().ToLookup(window => window.Id);

        // The inner join drops occurrences whose trace has no recorder, so GetValueOrDefault below
        // always reads a real value.
        var occurrences =
            from occurrence in context.TraceOperations.AsNoTracking()
            where occurrence.RunId == runId && occurrence.EndTs > occurrence.StartTs
            join trace in context.TraceTimes.AsNoTracking()
                    .Where(trace => trace.RunId == runId && trace.RecorderId != null)
                on new { occurrence.RunId, occurrence.TraceId } equals new { trace.RunId, trace.TraceId }
            select new
            {
                occurrence.Id,
                occurrence.OperationId,
                RecorderId = trace.RecorderId.GetValueOrDefault(),
                occurrence.StartTs,
                occurrence.EndTs,
                Department = string.IsNullOrEmpty(trace.Department) ? "NO_DEPARTMENT" : trace.Department
            };
        var operationsInRun =
            from operation in context.Operations.AsNoTracking()
            where operation.RunId == runId && operationIds.Contains(operation.Id)
            select new
            {
                operation.Id,
                Department = string.IsNullOrEmpty(operation.Department) ? "NO_DEPARTMENT" : operation.Department
            };
        // Ties on StartTs are broken by Id descending, so the same 100 windows are chosen on every
        // call.
        var rows = await operationsInRun
            .SelectMany(
                operation => occurrences
                    .Where(window => window.OperationId == operation.Id
                        && window.Department == operation.Department)
                    .Distinct()
                    .OrderByDescending(window => window.StartTs)
                    .ThenByDescending(window => window.Id)
                    .Take(SampleLimit),
                (operation, window) => new
                {
                    OperationId = operation.Id,
                    window.Id,
                    window.RecorderId,
                    window.StartTs,
                    window.EndTs
                })
            .ToArrayAsync(cancellationToken);

        // Operations with no matching window get no key; indexing the lookup for them yields an
        // empty sequence.
        return rows.ToLookup(
            window => window.OperationId,
            window => new OptimizationActivityWindow(
                window.Id,
                window.RecorderId,
                window.StartTs,
                window.EndTs));
    }
}
