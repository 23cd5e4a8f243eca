/*
 * Copies rows of one audit entity type into another inside a hosted service, in batches, and
 * stores how far it got so that a restart carries on from there. StartAsync loads or creates the
 * progress row keyed by the source and target type names, marks it Running and starts Migrate on
 * the thread pool. Migrate pages through the source in SortSelector order, turns each row into a
 * target with the subclass's Migrate, and saves each batch together with the updated progress.
 * StopAsync cancels the loop, waits for it, and records Stopped unless the run already reached
 * Completed or Failed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Domain.Core.Audit.Entities;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using System.Linq.Expressions;
using WelveLia.Common.Extensions;

namespace WelveLia.Services.Audit.Migrations;

/// <summary>
/// Represents a background audit migration process with bulk insert strategy.<br/>
/// Migration progress saved in a database.
/// </summary>
public abstract class AuditMigration<TSource, TTarget>(IDateTimeProvider timeProvider, IDbContextFactory<AuditDbContext> factory,
    ILogger<AuditMigration<TSource, TTarget>> logger) : IHostedService
    where TSource : class where TTarget : class
{
    /// <summary>
    /// Progress key built from the type names, e.g. "Trail -&gt; AuditSecurityRecord", so each
    /// closed generic type has its own row.
    /// </summary>
    private static readonly string MigrationName = $"{typeof(TSource).Name} -> {typeof(TTarget).Name}";

    // NOTE: keep it forever, since used for migration.
    private readonly AuditDbContext _migrationContext = factory.CreateDbContext();

    /// <summary>
    /// Starts as a finished task so StopAsync can await it even when StartAsync returned before
    /// starting work.
    /// </summary>
    private Task _migrationTask = Task.CompletedTask;
    private CancellationTokenSource _migrationCts = null!;

    /// <summary>
    /// Migration progress record.
    /// </summary>
    private AuditMigrationProgress? _migrationProgress;

    /// <summary>
    /// Optional bulk insert batch size.
    /// </summary>
    protected virtual int BatchSize { get; } = 1000;

    /// <summary>
    /// Loads or creates the migration progress and starts the background migration.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Linked so that either the host's token or StopAsync cancels the background loop.
        _migrationCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        _migrationProgress = await _migrationContext.MigrationProgresses
            .SingleOrDefaultAsync(progress => progress.MigrationName == MigrationName, _migrationCts.Token);

        // Completed and Failed runs are never restarted; Running or Stopped runs resume from
        // MigratedCount.
        if ( _migrationProgress?.Status is MigrationStatus.Completed or MigrationStatus.Failed ) return;

        if ( _migrationProgress is null )
        {
            _migrationProgress = new AuditMigrationProgress { MigrationName = MigrationName, CreatedAt = timeProvider.UtcNow };
            await _migrationContext.MigrationProgresses.AddAsync(_migrationProgress, _migrationCts.Token);
        }

        _migrationProgress.Status = MigrationStatus.Running;

        // The Running status and any new progress row are stored before the background task
        // starts.
        await _migrationContext.SaveChangesAsync(cancellationToken);

        logger.LogInformation("Migration of '{Source}' to '{Target}' started. Migrated entities count: {MigratedCount}.",
            typeof(TSource).Name, typeof(TTarget).Name, _migrationProgress.MigratedCount);

        // StartAsync returns without waiting for the migration to finish.
        _migrationTask = Task.Run(() => Migrate(_migrationCts.Token), _migrationCts.Token);
    }

    /// <summary>
    /// Triggered when the application host is performing a graceful shutdown.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _migrationCts.CancelAsync();
        // SuppressThrowing keeps a cancelled or faulted task, or an expired shutdown token, from
        // throwing here.
        await _migrationTask.WaitAsync(cancellationToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);

        if ( _migrationProgress!.Status is MigrationStatus.Completed or MigrationStatus.Failed ) return;

        // Drops whatever a cancelled batch left tracked, so the save below does not write it.
        _migrationContext.ChangeTracker.Clear();

        // Attach treats the current values as unchanged, so only the Status change below is
        // written.
        _migrationContext.Attach(_migrationProgress);
        _migrationProgress.Status = MigrationStatus.Stopped;
        await _migrationContext.SaveChangesAsync(cancellationToken);

        logger.LogInformation("Migration of '{Source}' to '{Target}' stopped. Migrated entities count: {MigratedCount}.",
            typeof(TSource).Name, typeof(TTarget).Name, _migrationProgress.MigratedCount);
    }

    /// <summary>
    /// The background migration process.
    /// </summary>
    private async Task Migrate(CancellationToken cancellationToken)
    {
        while ( !cancellationToken.IsCancellationRequested )
        {
            // Set by the previous batch when it came back short.
            if ( _migrationProgress!.Status is MigrationStatus.Completed )
            {
                logger.LogInformation("Migration of '{Source}' to '{Target}' completed. Migrated entities count: {MigratedCount}.",
                    typeof(TSource).Name, typeof(TTarget).Name, _migrationProgress.MigratedCount);

                return;
            }

            try
            {
                await _migrationContext.ExecuteTransactionAsync(async (_, token) =>
                {
                    // Skip by the stored count, e.g. BatchSize 1000 and MigratedCount 3000 reads
                    // rows 3001 to 4000 in sort order.
                    var source = await _migrationContext.Set<TSource>()
                        .AsNoTracking()
                        .OrderBy(SortSelector)
                        .Skip(_migrationProgress.MigratedCount)
                        .Take(BatchSize)
                        .ToArrayAsync(token);

                    // Lazy; each target is built when BulkInsertAsync enumerates it.
                    var target = source.Select(Migrate);

                    // A short batch such as 420 rows marks the run Completed. If the total is an
                    // exact multiple of BatchSize, one more pass reads 0 rows and completes with
                    // an empty insert.
                    _migrationProgress.MigratedCount += source.Length;
                    _migrationProgress.Status = MigrationStatus.Running;

                    // Due to batch size limit, migration is complete.
                    if ( source.Length < BatchSize ) _migrationProgress.Status = MigrationStatus.Completed;

                    // Inserted rows and the progress update are saved within the same
                    // ExecuteTransactionAsync callback.
                    await _migrationContext.BulkInsertAsync(target, token);

                    await _migrationContext.SaveChangesAsync(token);
                }, cancellationToken: cancellationToken);
            }
            catch ( OperationCanceledException )
            {
                // OK! Background audit migration has been cancelled.
                break;
            }
            catch ( Exception exception )
            {
                // Failed is terminal: later StartAsync calls return without running.
                _migrationProgress.Status = MigrationStatus.Failed;
                await _migrationContext.SaveChangesAsync(cancellationToken);

                logger.LogError(exception, "Migration of '{Source}' to '{Target}' failed. Migrated entities count: {MigratedCount}.",
                    typeof(TSource).Name, typeof(TTarget).Name, _migrationProgress.MigratedCount);

                break;
            }
        }
    }

    /// <summary>
    /// Sorting key of the audit entity.
    /// </summary>
    protected abstract Expression<Func<TSource, object>> SortSelector { get; }

    /// <summary>
    /// Non-asynchronous transformation of the source entity to the target one.
    /// </summary>
    protected abstract TTarget Migrate(TSource source);
}
