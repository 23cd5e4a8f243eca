namespace WelveLia.TaskMining.Orchestration;

/// <summary>
/// Shared ClickHouse connection string for Task Mining hosts.
/// </summary>
public interface IClickHouseConnectionProvider
{
    /// <summary>Resolved ClickHouse connection string.</summary>
    string ConnectionString { get; }
}
