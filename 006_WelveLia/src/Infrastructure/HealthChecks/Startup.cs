/*
 * Registers two PostgreSQL health checks, one on the main connection string and one on
 * ProtectionKeysConnectionString, and exposes them on an anonymous GET-only external API endpoint.
 * That endpoint replaces the default response with a small JSON body carrying the overall status,
 * the app version and the current UTC time.
 */
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Options;
using WelveLia.Application.DTOs.ExternalApi.V1;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Helpers;
using WelveLia.Infrastructure.Persistence;

namespace WelveLia.Infrastructure.HealthChecks;

internal static class Startup
{
    /// <summary>
    /// Read once when the type is initialized; "unknown" is used when no version is found.
    /// </summary>
    private static readonly string AppVersion = AppHelper.GetAppVersion() ?? "unknown";
    /// <summary>
    /// Each check is given one second, so a hung database makes the check fail quickly instead of
    /// stalling the endpoint.
    /// </summary>
    private static readonly TimeSpan DependencyTimeout = TimeSpan.FromSeconds(1);

    internal static IServiceCollection AddDependencyHealthChecks(this IServiceCollection services)
    {
        services.AddHealthChecks()
            .AddNpgSql(
                connectionStringFactory: provider => GetDatabaseSettings(provider).ConnectionString,
                healthQuery: "SELECT 1;",
                name: "postgres",
                timeout: DependencyTimeout)
            .AddNpgSql(
                connectionStringFactory: provider => GetDatabaseSettings(provider).ProtectionKeysConnectionString,
                healthQuery: "SELECT 1;",
                name: "postgres-protection-keys",
                timeout: DependencyTimeout);

        return services;
    }

    internal static void MapExternalApiHealthCheck(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapHealthChecks("/api/external/v1/health", new HealthCheckOptions
            {
                ResponseWriter = WriteResponseAsync
            })
            .AllowAnonymous()
            .WithMetadata(new HttpMethodMetadata([HttpMethods.Get]));
    }

    private static Task WriteResponseAsync(HttpContext context, HealthReport report)
    {
        var dateTimeProvider = context.RequestServices.GetRequiredService<IDateTimeProvider>();
        var response = new HealthResponse
        {
            Status = report.Status.ToString().ToLowerInvariant(),
            Version = AppVersion,
            Timestamp = dateTimeProvider.UtcNow,
        };

        return context.Response.WriteAsJsonAsync(response, context.RequestAborted);
    }

    private static DatabaseSettings GetDatabaseSettings(IServiceProvider serviceProvider)
    {
        return serviceProvider.GetRequiredService<IOptions<DatabaseSettings>>().Value;
    }
}
