/*
 * Declares the contract for applying ClickHouse task-mining migrations and for queueing a
 * migration.
 */
namespace WelveLia.Services.TaskMining.Migrations
{
    public interface IBackgroundMigrationRunner
    {
        System.Threading.Tasks.Task ApplyTaskMiningClickhouseMigrations();
        void EnqueueMigration();
    }
}
