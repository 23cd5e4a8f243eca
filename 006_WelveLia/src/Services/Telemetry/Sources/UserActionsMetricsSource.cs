/*
 * Exports per-user action counters from the telemetry database as the user_actions CSV file.
 * LoadMetrics streams a five-column projection of the stored actions and hands each row to
 * UserActionsCsvWriter, which owns the mark, the header and the formatting.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using WelveLia.Common.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Telemetry;

namespace WelveLia.Services.Telemetry.Sources;

internal sealed class UserActionsMetricsSource : IAnalyticMetricsSource, IScopedService
{
    private readonly TelemetryDbContext _dbContext;

    public UserActionsMetricsSource(
        TelemetryDbContext dataContext)
    {
        _dbContext = dataContext;
    }

    public string Name => "user_actions";
    public string Extension => ".csv";

    public async ValueTask LoadMetrics(Stream destination, CancellationToken cancelToken)
    {
        // No ordering is applied, so rows appear in whatever order the database returns them. Only
        // the five exported columns are selected.
        var actions = _dbContext.UserActions
            .AsNoTracking()
            .Select(metric => new
            {
                metric.Count,
                metric.ActionName,
                metric.UserHash,
                metric.ClientId,
                metric.UpdatedOn
            })
            .AsAsyncEnumerable();

        await using var writer = await UserActionsCsvWriter.CreateAsync(destination, cancelToken);

        await foreach (var action in actions.WithCancellation(cancelToken))
            writer.WriteRow(action.ClientId,
                action.UserHash,
                action.ActionName,
                action.Count.ToString(),
                action.UpdatedOn);

        // This flushes under the token before the writer is disposed at the end of the scope.
        await writer.FlushAsync(cancelToken);
    }
}
