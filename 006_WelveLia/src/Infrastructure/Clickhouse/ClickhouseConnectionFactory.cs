/*
 * Builds ClickHouse connections from the connection string that TaskMiningSettings supplies at
 * construction, and can create the database that string names before anything else uses it.
 * CreateDatabaseIfNotExists reads the database name from the parsed string and then connects
 * through "default", because the target database may not exist yet. Its CREATE statement uses IF
 * NOT EXISTS, so running it on every startup is harmless. Both methods throw when the setting is
 * null or empty, so a missing value shows up on first use, not in the constructor.
 */
using ClickHouse.Client.ADO;
using Microsoft.Extensions.Options;
using WelveLia.BusinessLayers.TaskRecoreder;
using System;
using System.Threading.Tasks;

namespace WelveLia.Infrastructure.Clickhouse
{
    /// <summary>
    /// Factory for creating ClickHouse connections
    /// </summary>
    public class ClickhouseConnectionFactory
    {
        private readonly string _connectionString;
        public ClickhouseConnectionFactory(IOptions<TaskMiningSettings> options)
        {
            _connectionString = options.Value.ClickhouseConnection;
        }
        public ClickHouseConnection CreateConnection()
        {
            if (string.IsNullOrEmpty(_connectionString))
                throw new ArgumentNullException(nameof(_connectionString));

            return new ClickHouseConnection(_connectionString);
        }

        public async Task CreateDatabaseIfNotExists()
        {
            if (string.IsNullOrEmpty(_connectionString))
                throw new ArgumentNullException(nameof(_connectionString));

            var builder = new ClickHouseConnectionStringBuilder(_connectionString);
            var dbToCreate = builder.Database;

            // Now connect WITHOUT specifying a database
            var builderNoDb = new ClickHouseConnectionStringBuilder(_connectionString)
            {
                Database = "default"
            };

            await using var connection = new ClickHouseConnection(builderNoDb.ConnectionString);
            // Backslashes are doubled before backticks are escaped, so the backslash added in
            // front of each backtick is not doubled again. A null database name becomes an empty
            // quoted name.
            string cmd = "CREATE DATABASE IF NOT EXISTS `"
                + (dbToCreate ?? string.Empty).Replace("\\", "\\\\").Replace("`", "\\`") + "`";
            await using var createDatabaseCommand = connection.CreateCommand();
            createDatabaseCommand.CommandText = cmd;
            await createDatabaseCommand.ExecuteNonQueryAsync();
        }
    }
}
