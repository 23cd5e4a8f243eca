using WelveLia.TaskMining.Engine.Operations;
using WelveLia.TaskMining.Engine.Preprocessing;

namespace WelveLia.TaskMining.Engine.Time;

/// <summary>One time-attribution pass: per-operation and per-trace durations and the per-(operation,trace) occurrence detail.</summary>
/// <param name="ByOperation">The per-operation duration triple, keyed by <c>id_analyze</c>.</param>
/// <param name="Traces">One active / routine-context / span triple per trace, in the timeline's trace order.</param>
/// <param name="OccurrencesByTrace">Per-trace operation occurrences, each list in operation order, then window order.</param>
public sealed record TimeAttributionResult(IReadOnlyDictionary<int, OperationTime> ByOperation, IReadOnlyList<TraceTime> Traces, IReadOnlyDictionary<long, IReadOnlyList<OperationOccurrence>> OccurrencesByTrace);
