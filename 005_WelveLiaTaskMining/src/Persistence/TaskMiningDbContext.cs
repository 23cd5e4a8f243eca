/*
 * Defines the EF Core context for the task mining store, exposing run, cluster, operation, process
 * and trace sets alongside three read-only views of recorder data. Each DbSet property calls
 * Set<T>() on access and also adds its type to the model, so a type without a configuration class
 * is still mapped by convention. OnModelCreating puts every table in the TaskMining schema unless
 * a configuration names another schema, then applies all configuration classes found in this
 * assembly.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.TaskMining.Models;
using TaskRecorderType = WelveLia.Domain.TaskRecorder.Entities.TaskRecorder;

namespace WelveLia.TaskMining.Persistence;

public class TaskMiningDbContext : DbContext
{
    public TaskMiningDbContext(DbContextOptions<TaskMiningDbContext> options)
        : base(options)
    {
    }

    public DbSet<TaskMiningRun> Runs => Set<TaskMiningRun>();
    public DbSet<TaskMiningRunStage> RunStages => Set<TaskMiningRunStage>();
    public DbSet<ClusterRecord> Clusters => Set<ClusterRecord>();
    public DbSet<ClusterEventTextRecord> ClusterEventTexts => Set<ClusterEventTextRecord>();
    public DbSet<OptimizationHypothesisRecord> OptimizationHypotheses => Set<OptimizationHypothesisRecord>();
    public DbSet<OperationRecord> Operations => Set<OperationRecord>();
    public DbSet<OperationTrace> OperationTraces => Set<OperationTrace>();
    public DbSet<EpisodeProcessRecord> EpisodeProcesses => Set<EpisodeProcessRecord>();
    public DbSet<EpisodeProcessOccurrence> EpisodeProcessOccurrences => Set<EpisodeProcessOccurrence>();
    public DbSet<ProcessThemeRecord> ProcessThemes => Set<ProcessThemeRecord>();
    public DbSet<ProcessThemeOccurrence> ProcessThemeOccurrences => Set<ProcessThemeOccurrence>();
    public DbSet<TraceTimeRecord> TraceTimes => Set<TraceTimeRecord>();
    public DbSet<TraceOperationRecord> TraceOperations => Set<TraceOperationRecord>();
    public DbSet<ExcludedApplication> ExcludedApplications => Set<ExcludedApplication>();
    public DbSet<NamingPromptOverride> NamingPromptOverrides => Set<NamingPromptOverride>();
    public DbSet<TaskMiningModel> Models => Set<TaskMiningModel>();
    public DbSet<RunEpochDay> AppliedDays => Set<RunEpochDay>();
    public DbSet<ClusterHashCacheRecord> HashCache => Set<ClusterHashCacheRecord>();
    public DbSet<ClusterNameCuration> ClusterNameCurations => Set<ClusterNameCuration>();
    public DbSet<ProcessingStartRecord> ProcessingStarts => Set<ProcessingStartRecord>();

    // TaskRecorder tables, mapped here read-only and excluded from migrations.
    public DbSet<TaskRecorderType> Recorders => Set<TaskRecorderType>();
    public DbSet<MetadataDimensional> RecorderMetadata => Set<MetadataDimensional>();
    public DbSet<UserTaskRecord> RecorderLogs => Set<UserTaskRecord>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The base call runs first, then the default schema is set, then the per-entity
        // configurations are applied; an explicit ToTable schema such as BusinessKit takes
        // precedence over the default.
        base.OnModelCreating(modelBuilder);
        modelBuilder.HasDefaultSchema("TaskMining");
        // Picks up every IEntityTypeConfiguration in this assembly that has a parameterless
        // constructor, so a new configuration class needs no registration here.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(TaskMiningDbContext).Assembly);
    }
}
