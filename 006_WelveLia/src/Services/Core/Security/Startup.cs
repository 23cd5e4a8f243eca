/*
 * Registers security and access-rule services in the container, with transient resource and
 * evaluation services and scoped access-rule services.
 */
using Microsoft.Extensions.DependencyInjection;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Services.Core.AccessRules;

namespace WelveLia.Services.Core.Security;

internal static class Startup
{
    internal static IServiceCollection AddSecurity(this IServiceCollection services)
    {
        services.AddTransient<IResourceService, ResourceService>();
        services.AddTransient<IAccessEvaluationService, AccessEvaluationService>();
        services.AddScoped<IAccessRulesQueryService, AccessRulesQueryService>();
        services.AddScoped<IAccessRulesCommandService, AccessRulesCommandService>();
        // Must follow the scoped registration it wraps, so IAccessRulesCommandService resolves to
        // the audit decorator around AccessRulesCommandService.
        services.Decorate<IAccessRulesCommandService, AccessRulesCommandWithAuditService>();

        return services;
    }
}
