/*
 * Counts UserEvents rows in ClickHouse whose EventTime falls within an inclusive range of UTC
 * calendar days, using Dapper on a factory connection that is disposed after the query.
 */
using Dapper;
using WelveLia.Infrastructure.Clickhouse;
using WelveLia.TaskMining.Orchestration;

namespace WelveLia.Services.TaskMining;

public class HostColdStartMetricsProvider(ClickhouseConnectionFactory connectionFactory)
    : IColdStartMetricsProvider
{
    public async Task<long> GetEventCountAsync(
        DateOnly fromDate,
        DateOnly toDate,
        CancellationToken cancellationToken)
    {
        // The upper bound is midnight of toDate plus one day and is exclusive, so the whole of
        // toDate is counted; equal fromDate and toDate cover exactly one day.
        const string sql = """
                           SELECT COUNT()
                           FROM UserEvents
                           WHERE EventTime >= toDateTime64(@FromText, 6, 'UTC')
                             AND EventTime <  toDateTime64(@ToText, 6, 'UTC') + INTERVAL 1 DAY
                           """;

        await using var connection = connectionFactory.CreateConnection();
        // Both dates are sent as "yyyy-MM-dd 00:00:00" text, which toDateTime64 reads as UTC with
        // microsecond precision.
        return await connection.QuerySingleAsync<long>(new CommandDefinition(
            commandText: sql,
            parameters: new
            {
                FromText = $"{fromDate:yyyy-MM-dd} 00:00:00",
                ToText = $"{toDate:yyyy-MM-dd} 00:00:00"
            },
            cancellationToken: cancellationToken));
    }
}
