/*
 * Exposes two read-only Operator queries as AI tools that return Russian text for a model to read.
 * Each call opens its own async DI scope to resolve the database context, and for data sources
 * also the MCP operator service, so this object can hold the root provider without keeping scoped
 * services alive. ListDataSources expects a connection ID, which ListOperatorConnections prints
 * for each connection.
 */
using System.ComponentModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using WelveLia.AI.Models.Operator;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.Mcp;

namespace WelveLia.AI.Services.Intelligence.Tools;

public class OperatorTools
{
    private readonly IServiceProvider _serviceProvider;

    public OperatorTools(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public IEnumerable<AITool> AsAITools()
    {
        // AIFunctionFactory.Create builds each tool from the method, taking the tool and parameter
        // text from the Description attributes.
        yield return AIFunctionFactory.Create(ListOperatorConnections);
        yield return AIFunctionFactory.Create(ListDataSources);
    }

    [Description("Lists configured EVVIVIO Operator connections. Returns connection names, URLs and status.")]
    public async Task<string> ListOperatorConnections(
        CancellationToken cancellationToken = default)
    {
        await using var scope = _serviceProvider.CreateAsyncScope();
        // Only active connections are listed, newest first.
        var connections = await scope.ServiceProvider.GetRequiredService<AiDbContext>()
            .OperatorConnections
            .Where(c => c.IsActive)
            .OrderByDescending(c => c.CreatedAt)
            .ToListAsync(cancellationToken);

        if (connections.Count == 0)
            return "Нет активных подключений к EVVIVIO Оператору.";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Подключения к Оператору ({connections.Count}):");
        // A connection with no LastHealthCheck shows "никогда" in place of a timestamp.
        foreach (var conn in connections)
            sb.AppendLine($"  - \"{conn.Name}\" ({conn.BaseUrl}) — последняя синхронизация: {conn.LastHealthCheck?.ToString("yyyy-MM-dd HH:mm") ?? "никогда"}, ID: {conn.Id}");
        return sb.ToString();
    }

    [Description("Fetches available data sources from a EVVIVIO Operator connection (e.g. Jira, GitLab, 1C).")]
    public async Task<string> ListDataSources(
        [Description("Operator connection ID (GUID)")] string connectionId,
        CancellationToken cancellationToken = default)
    {
        // A malformed ID yields an error string rather than an exception, so the model always gets
        // a readable reply.
        if (!Guid.TryParse(connectionId, out var connGuid))
            return "Невалидный ID подключения";

        await using var scope = _serviceProvider.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<AiDbContext>();
        var mcpClient = scope.ServiceProvider.GetRequiredService<IMcpOperatorService>();

        // FindAsync looks up by primary key with no IsActive filter, so an inactive connection is
        // still accepted here.
        var connection = await db.OperatorConnections.FindAsync([connGuid], cancellationToken);
        if (connection is null) return "Подключение не найдено.";

        // Exceptions from the MCP call are not caught here and propagate to the caller.
        var sources = await mcpClient.ListSourcesAsync(connection, cancellationToken);

        if (sources.Count == 0)
            return $"Оператор \"{connection.Name}\" не имеет подключённых источников данных.";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Источники данных в \"{connection.Name}\" ({sources.Count}):");
        foreach (var s in sources)
            sb.AppendLine($"  - {s.Name} [{s.Type}] — {s.Status}, ID: {s.Id}");
        return sb.ToString();
    }
}
