namespace WelveLia.TaskMining.Orchestration;

/// <summary>Outcome of migrating a curated name onto a re-run's cluster ids.</summary>
public sealed record ClusterNameMigrationResult(int OldClusterLocalId, string Name, int? NewClusterLocalId);
