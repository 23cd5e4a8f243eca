namespace WelveLia.TaskMining.Orchestration;

/// <summary>
/// Host-resolved cold-start sizing advisory metrics.
/// </summary>
public interface IColdStartMetricsProvider
{
    /// <summary>
    /// Count of uploaded task-mining events whose event date falls in
    /// <c>[<paramref name="fromDate"/>, <paramref name="toDate"/>]</c>.
    /// </summary>
    Task<long> GetEventCountAsync(
        DateOnly fromDate,
        DateOnly toDate,
        CancellationToken cancellationToken);
}
