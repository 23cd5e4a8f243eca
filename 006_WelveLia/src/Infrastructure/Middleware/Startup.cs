/*
 * Registers ExceptionMiddleware and adds the application middleware in order, so
 * ExceptionMiddleware's try block wraps the authorization, audit and epoch middleware and
 * everything after them.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using WelveLia.Infrastructure.Middleware;

namespace WelveLia.Infrastructure.Middleware;

internal static class Startup
{
    /// <summary>
    /// Required because UseMiddleware resolves IMiddleware types from the container; without this
    /// registration that resolution fails.
    /// </summary>
    internal static IServiceCollection AddExceptionMiddleware(this IServiceCollection services) =>
        services.AddScoped<ExceptionMiddleware>();

    internal static IApplicationBuilder UseAppMiddleware(this IApplicationBuilder app) =>
        app.UseMiddleware<ExceptionMiddleware>()
            .UseMiddleware<AuthorizationMiddleware>()
            .UseMiddleware<AuditApiMiddleware>()
            .UseMiddleware<TaskMiningEpochMiddleware>();
}
