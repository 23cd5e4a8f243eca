/*
 * Runs the task-mining ClickHouse migrations once when the host starts this service; the stopping
 * token is not passed on, so a stop does not cancel a running migration.
 */
using WelveLia.Services.TaskMining.Migrations;

namespace WelveLia.Services.TaskMining.HostedServices;

public class ClickhouseMigrationBackgroundService : BackgroundService
{
    private readonly IBackgroundMigrationRunner _migrationRunner;

    public ClickhouseMigrationBackgroundService(IBackgroundMigrationRunner migrationRunner)
    {
        _migrationRunner = migrationRunner;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await _migrationRunner.ApplyTaskMiningClickhouseMigrations();
    }
    
}
