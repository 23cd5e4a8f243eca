/*
 * Provides two agent-callable functions: one creates a stored connection to an EVVIVIO Operator
 * server, and the other health-checks an existing one. Each call opens its own async service scope
 * and runs the ManageOperatorConnections permission check before it touches the database. It then
 * resolves the database context and an optional MCP service from that scope. Creating a connection
 * stores the trimmed name, the URL without trailing slashes and a data-protected token, then lists
 * sources through MCP to record health status and time. Validation failures, denials and caught
 * exceptions all come back as text results for the agent rather than propagating.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.AI;
using WelveLia.AI.Models.Operator;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services;
using WelveLia.AI.Services.Intelligence;
using WelveLia.AI.Services.Mcp;

namespace WelveLia.AI.Tools;

/// <summary>
/// Agent tool: connect to EVVIVIO Operator via collected Base URL + PAT.
/// Called by the agent when the user provides connection details.
/// </summary>
public sealed class ConnectOperatorTool(IServiceProvider serviceProvider)
{
    /// <summary>
    /// Returns tools wired to this instance.
    /// </summary>
    public IEnumerable<AITool> AsAITools()
    {
        // The Description attributes on each method and its parameters become the tool and
        // parameter descriptions the model sees. The CancellationToken parameter is supplied by
        // the invocation rather than exposed to the model.
        yield return AIFunctionFactory.Create(ConnectOperator);
        yield return AIFunctionFactory.Create(TestOperatorConnection);
    }

    /// <summary>
    /// Generic tool: create a new connection to EVVIVIO Operator.
    /// </summary>
    [Description("Создать подключение к EVVIVIO Оператору. Вызови когда пользователь предоставил все данные для подключения (имя, URL, токен). После создания автоматически проверяет доступность.")]
    public async Task<string> ConnectOperator(
        [Description("Название подключения (произвольное, для идентификации)")]
        string name,
        [Description("URL сервера EVVIVIO Оператора (например https://operator.company.com)")]
        string baseUrl,
        [Description("Personal Access Token для авторизации")]
        string pat,
        CancellationToken cancellationToken = default)
    {
        // Whitespace-only input counts as missing. The checks run before any scope or database
        // work, in order, so only the first missing field is reported.
        if (string.IsNullOrWhiteSpace(name))
        {
            return "Ошибка: не указано название подключения.";
        }

        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return "Ошибка: не указан URL сервера.";
        }

        if (string.IsNullOrWhiteSpace(pat))
        {
            return "Ошибка: не указан токен доступа (PAT).";
        }

        try
        {
            // A fresh scope per call means the DbContext and other scoped services are disposed
            // when the method returns. The tool itself holds only the root provider.
            await using var scope = serviceProvider.CreateAiToolAsyncScope();
            var authorizer = scope.ServiceProvider.GetRequiredService<IAiActionAuthorizer>();
            // A null result means the action is permitted. A non-null string is the denial text
            // and is returned as-is, before anything is encrypted or stored.
            var denied = await authorizer.CheckAsync(AiProtectedAction.ManageOperatorConnections, cancellationToken);
            if (denied is not null)
            {
                return denied;
            }

            var dbContext = scope.ServiceProvider.GetRequiredService<AiDbContext>();
            var logger = scope.ServiceProvider.GetRequiredService<ILogger<ConnectOperatorTool>>();
            // Unprotecting the stored token requires this same purpose string, so changing it
            // would make previously saved tokens unreadable.
            var protector = scope.ServiceProvider.GetRequiredService<IDataProtectionProvider>()
                .CreateProtector("OperatorPat");

            // Encrypt PAT
            var encryptedPat = protector.Protect(pat);

            // Create connection
            var connection = new OperatorConnection
            {
                Name = name.Trim(),
                BaseUrl = baseUrl.TrimEnd('/'),
                EncryptedPat = encryptedPat,
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
            };

            dbContext.OperatorConnections.Add(connection);
            // This first save persists the row before any health check, so the connection exists
            // even if the check fails. The logged and returned Id are read after this save.
            await dbContext.SaveChangesAsync(cancellationToken);

            logger.LogInformation(
                "Создано подключение к Оператору: {Name} ({BaseUrl}), ID={ConnectionId}",
                connection.Name, connection.BaseUrl, connection.Id);

            // Auto health check
            var mcpService = scope.ServiceProvider.GetService<IMcpOperatorService>();
            // The MCP service is resolved with GetService and may be absent. In that case the
            // connection is saved but left unchecked.
            if (mcpService is not null)
            {
                try
                {
                    // A successful listing counts as healthy, and the number of sources is
                    // reported back to the agent.
                    var sources = await mcpService.ListSourcesAsync(connection, cancellationToken);
                    connection.HealthStatus = "healthy";
                    connection.LastHealthCheck = DateTime.UtcNow;
                    await dbContext.SaveChangesAsync(cancellationToken);

                    return $"""
                    Подключение "{name}" создано и проверено успешно.
                    URL: {connection.BaseUrl}
                    Статус: активно
                    Доступные источники данных: {sources.Count}
                    ID подключения: {connection.Id}
                    """;
                }
                catch (Exception healthEx)
                {
                    // A failed check marks the record as error but keeps it. If this second save
                    // throws, the outer catch reports a creation error even though the row already
                    // exists.
                    connection.HealthStatus = "error";
                    connection.LastHealthCheck = DateTime.UtcNow;
                    await dbContext.SaveChangesAsync(cancellationToken);

                    return $"""
                    Подключение "{name}" создано, но проверка доступности не прошла: {healthEx.Message}
                    URL: {connection.BaseUrl}
                    Статус: ошибка проверки (подключение сохранено, можно повторить проверку позже)
                    ID подключения: {connection.Id}
                    """;
                }
            }

            return $"""
            Подключение "{name}" создано.
            URL: {connection.BaseUrl}
            Статус: не проверено (MCP клиент не сконфигурирован)
            ID подключения: {connection.Id}
            """;
        }
        catch (Exception ex)
        {
            // Catches failures from scope creation, authorization, encryption and the first save,
            // and returns the exception message as the tool result.
            return $"Ошибка создания подключения: {ex.Message}";
        }
    }

    /// <summary>
    /// Generic tool: test an existing connection (health check).
    /// </summary>
    [Description("Проверить существующее подключение к EVVIVIO Оператору (health check). Вызывает list_sources для проверки доступности.")]
    public async Task<string> TestOperatorConnection(
        [Description("ID подключения (GUID)")]
        string connectionId,
        CancellationToken cancellationToken = default)
    {
        // Non-GUID input is rejected here, before a scope is created.
        if (!Guid.TryParse(connectionId, out var connGuid))
        {
            return "Ошибка: невалидный ID подключения.";
        }

        try
        {
            await using var scope = serviceProvider.CreateAiToolAsyncScope();
            var authorizer = scope.ServiceProvider.GetRequiredService<IAiActionAuthorizer>();
            var denied = await authorizer.CheckAsync(AiProtectedAction.ManageOperatorConnections, cancellationToken);
            if (denied is not null)
            {
                return denied;
            }

            var dbContext = scope.ServiceProvider.GetRequiredService<AiDbContext>();
            var mcpService = scope.ServiceProvider.GetService<IMcpOperatorService>();

            var connection = await dbContext.OperatorConnections
                .FirstOrDefaultAsync(c => c.Id == connGuid, cancellationToken);

            if (connection is null)
            {
                // The lookup runs before the MCP availability check, so an unknown id reports not
                // found even when no MCP client is registered.
                return "Подключение не найдено.";
            }

            if (mcpService is null)
            {
                return "MCP клиент не сконфигурирован — проверка невозможна.";
            }

            // Any failure here goes to the outer catch. The stored HealthStatus and
            // LastHealthCheck are left as they were.
            var sources = await mcpService.ListSourcesAsync(connection, cancellationToken);
            connection.HealthStatus = "healthy";
            connection.LastHealthCheck = DateTime.UtcNow;
            await dbContext.SaveChangesAsync(cancellationToken);

            // LastHealthCheck holds UTC time and is shown to the minute.
            return $"""
            Подключение "{connection.Name}" работает.
            Источники данных: {sources.Count}
            Последняя проверка: {connection.LastHealthCheck:yyyy-MM-dd HH:mm}
            """;
        }
        catch (Exception ex)
        {
            return $"Ошибка проверки подключения: {ex.Message}";
        }
    }
}
