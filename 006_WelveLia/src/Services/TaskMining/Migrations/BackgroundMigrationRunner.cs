/*
 * Runs database migrations one at a time: first a ClickHouse data migration, then every concrete
 * ManualMigration subclass found in the executing assembly, in ascending Order. A one-slot
 * semaphore lets only one run proceed at a time on this instance. Manual migrations are attempted
 * only when the ClickHouse step does not throw, and the first failing manual migration stops the
 * rest. EnqueueMigration puts a run onto the Hangfire "task-mining" queue unless a job for the
 * same method is already waiting there.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Hangfire;
using Hangfire.Storage.Monitoring;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using WelveLia.Services.TaskMining.Migrations.Base;

namespace WelveLia.Services.TaskMining.Migrations;

public class BackgroundMigrationRunner : IBackgroundMigrationRunner
{
    private readonly IClickHouseDataMigrator _clickHouseDataMigrator;
    private readonly ILogger<BackgroundMigrationRunner> _logger;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Initial and maximum count of 1, so a second caller of ApplyTaskMiningClickhouseMigrations
    /// waits until the running call releases it.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1,1);

    /// <param name="clickHouseDataMigrator"></param>
    /// <param name="logger"></param>
    /// <param name="serviceProvider"></param>
    public BackgroundMigrationRunner(IClickHouseDataMigrator clickHouseDataMigrator, ILogger<BackgroundMigrationRunner> logger, IServiceProvider serviceProvider)
    {
        _clickHouseDataMigrator = clickHouseDataMigrator;
        _logger = logger;
        _serviceProvider = serviceProvider;
    }

    public async Task ApplyTaskMiningClickhouseMigrations()
    {
        await _semaphore.WaitAsync();
        try
        {
            // An already applied ClickHouse migration is only logged, and the manual migrations
            // below still run.
            if (await _clickHouseDataMigrator.IsMigrationApplied())
            {
                _logger.LogInformation("Clickhouse migration has already been applied.");
            }
            else
            {
                await _clickHouseDataMigrator.MigrateAsync();
                _logger.LogInformation("Migration data to clickhouse finished successfully.");
            }
        }
        catch (Exception e)
        {
            // A failure here releases the semaphore and returns at once, so no manual migration is
            // attempted in this run.
            _logger.LogError(e, "Error when trying to apply migration.");
            _semaphore.Release();
            return;
        }

        try
        {

            // получение списка всех доступных миграция
            var manualMigrations = Assembly.GetExecutingAssembly()
                .GetTypes()
                .Where(type => type.IsSubclassOf(typeof(ManualMigration)) && !type.IsAbstract)
                .Select(type => (ManualMigration)ActivatorUtilities.CreateInstance(_serviceProvider,type))
                .OrderBy(m => m.Order)
                .ToList();

            // The count covers every discovered migration, whether already applied or not.
            _logger.LogInformation($"New manual migrations count: {manualMigrations.Count}");

            foreach (var migration in manualMigrations)
            {
                // Each migration reports for itself whether it already ran. Applied ones are only
                // logged.
                var isApplied = await migration.IsMigrationApplied();
                if (!isApplied)
                {
                    // Captured before Migrate, so the stored status carries the time the attempt
                    // began, on success and on failure alike.
                    var dateTimeStart = DateTime.Now;
                    try
                    {
                        // если миграция не применена, то применить её
                        await migration.Migrate();
                        // сохранение результата миграции
                        await migration.ChangeMigrationStatus(true, dateTimeStart);

                        _logger.LogInformation($"Migration '{migration.GetType().Name}' successfully applied.");
                    }
                    catch (Exception e)
                    {
                        // сохранение результата миграции
                        await migration.ChangeMigrationStatus(false, dateTimeStart);

                        _logger.LogError(e, $"Error when trying to apply migration '{migration.GetType().Name}'");
                        // Leaves the loop, so migrations with a higher Order wait for a later run.
                        // The completion message below is still logged.
                        break;
                    }

                }
                else
                {
                    _logger.LogInformation($"Migration '{migration.GetType().Name}' was successfully applied previously.");
                }
            }


            _logger.LogInformation("Manual migrations have been applied.");
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error when trying to apply migration.");
        }

        // Reached after the manual phase either completes or fails with a caught exception.
        _semaphore.Release();
    }


    [Queue("task-mining")]
    public void EnqueueMigration()
    {
        string methodName = "ApplyTaskMiningClickhouseMigrations";

        // Подключаемся к хранилищу Hangfire
        var monitoringApi = JobStorage.Current.GetMonitoringApi();
        // Reads the jobs currently waiting in the task-mining queue, from index 0, up to
        // int.MaxValue of them.
        var enqueuedJobs = monitoringApi.EnqueuedJobs("task-mining", 0, int.MaxValue);

        var existJob = enqueuedJobs.FirstOrDefault(x => x.Value.Job.Method.Name == methodName);

        // FirstOrDefault over key-value pairs yields a default pair with a null Key when no
        // waiting job calls the named method. Only in that case is a new run enqueued.
        if (existJob.Key == null)
        {
            BackgroundJob.Enqueue("task-mining", () => ApplyTaskMiningClickhouseMigrations());
        }
    }
}
