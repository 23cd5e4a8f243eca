using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.Mcp;

namespace WelveLia.AI.Services.Operator;

/// <summary>
/// Every five minutes lists the sources of each active Operator connection and records
/// "healthy" or "error" with the check time, as the connect tool does on creation.
/// Without an MCP service the connections are left unchecked.
/// </summary>
public sealed class OperatorHealthCheckService(IServiceScopeFactory scopeFactory, ILogger<OperatorHealthCheckService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(5));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try { await CheckAllAsync(stoppingToken); }
            catch (Exception ex) when (ex is not OperationCanceledException) { logger.LogError(ex, "Operator health check failed"); }
        }
    }

    public async Task CheckAllAsync(CancellationToken cancellationToken)
    {
        await using var scope = scopeFactory.CreateAsyncScope();
        var mcp = scope.ServiceProvider.GetService<IMcpOperatorService>();
        if (mcp is null) return;
        var db = scope.ServiceProvider.GetRequiredService<AiDbContext>();
        foreach (var connection in await db.OperatorConnections.Where(item => item.IsActive).ToListAsync(cancellationToken))
        {
            try
            {
                await mcp.ListSourcesAsync(connection, cancellationToken);
                connection.HealthStatus = "healthy";
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(ex, "Operator connection {ConnectionId} is unreachable", connection.Id);
                connection.HealthStatus = "error";
            }
            connection.LastHealthCheck = DateTime.UtcNow;
        }
        await db.SaveChangesAsync(cancellationToken);
    }
}
