/*
 * Exposes the ClickHouse connection string from TaskMiningSettings, read once when the provider is
 * built.
 */
using Microsoft.Extensions.Options;
using WelveLia.BusinessLayers.TaskRecoreder;
using WelveLia.TaskMining.Orchestration;

namespace WelveLia.Services.TaskMining;

public class HostClickHouseConnectionProvider : IClickHouseConnectionProvider
{
    public HostClickHouseConnectionProvider(IOptions<TaskMiningSettings> options)
    {
        ConnectionString = options.Value.ClickhouseConnection;
    }

    public string ConnectionString { get; }
}
