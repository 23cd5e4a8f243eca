/*
 * Describes asynchronous ClickHouse task-mining migrations: a general migration, separate
 * migrations for the working programs and recorders departments tables, a forced view update and a
 * data correction. It also has a check that reports whether a migration is applied.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using WelveLia.Services.TaskMining.Migrations;
using Microsoft.Extensions.Logging;

namespace WelveLia.Services.TaskMining.Migrations
{
    public interface IClickHouseDataMigrator
    {
        Task MigrateAsync();
        Task FixPm_9242_OneGrayLogLogForMultipleRecordersPerDay();
        Task MigrateWorkingProgramsTable();
        Task MigrateRecordersDepartmentsTable();
        Task ForceUpdateViews();
        Task<bool> IsMigrationApplied();
    }
}
