using WelveLia.TaskMining.Engine.Preprocessing;

namespace WelveLia.TaskMining.Engine.Alphabet;

/// <summary>Resolves each trace to its department, the dimension the alphabet is split by.</summary>
public static class Departments
{
    /// <summary>The bucket a trace falls into when its department is not on record.</summary>
    public const string NoDepartment = "NO_DEPARTMENT";

    /// <summary>
    /// The department of every trace. The result is empty when <paramref name="partitionByDepartment"/> is <c>false</c>; a trace
    /// with no department on record maps to <see cref="NoDepartment"/>.
    /// </summary>
    public static IReadOnlyDictionary<long, string> Resolve(
        TokenizedLog log,
        IReadOnlyDictionary<long, string> departmentByTrace,
        bool partitionByDepartment,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var byTrace = new Dictionary<long, string>();
        // Without partitioning the map is empty, so no trace falls under NoDepartment.
        if (!partitionByDepartment)
        {
            return byTrace;
        }

        var examined = 0;
        foreach (var traceId in log.TraceIds)
        {
            // The count passed here is taken before the increment.
            DistinctRows.CheckCancellation(examined++, cancellationToken);
            // Add throws if the log lists the same trace id twice. A department that is empty, or
            // has no record, falls into NoDepartment.
            byTrace.Add(
                traceId,
                departmentByTrace.TryGetValue(traceId, out var department) && !string.IsNullOrEmpty(department) ? department : NoDepartment);
        }

        return byTrace;
    }
}
