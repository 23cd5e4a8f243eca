/*
 * Registers the identity-resolution services as scoped in a service collection: database-backed
 * readers, the user-to-employee matchers, the link coordinator and the notifier, so one instance
 * of each is shared per scope.
 */
using Microsoft.Extensions.DependencyInjection;
using WelveLia.Application.Identity;
using WelveLia.AI.Services.Identity;
using WelveLia.AI.Services.Identity.Matchers;
using WelveLia.Services.Identity;
using WelveLia.Services.Identity.Matchers;

namespace WelveLia.Infrastructure.Identity;

/// <summary>
/// Registrierung der Identity-Resolution-Services (DI fuer alle Bindings inkl. Matchern).
/// </summary>
public static class IdentityResolutionStartup
{
    public static IServiceCollection AddIdentityResolution(this IServiceCollection services)
    {
        // DB-Adapter fuer Matcher-Cascade
        services.AddScoped<IEmployeePropertyReader, EmployeePropertyReader>();
        services.AddScoped<IOrgDirectory,           OrgDirectory>();
        services.AddScoped<IUserDirectoryReader,    UserDirectoryReader>();

        // Identity-Matcher
        services.AddScoped<IUserEmployeeMatcher, AdObjectIdMatcher>();
        // Both matchers register under one interface; resolving an IEnumerable of it yields both
        // in this order, while resolving a single instance yields only this last one.
        services.AddScoped<IUserEmployeeMatcher, EvvivioUserEmailExactMatcher>();

        // Coordinator + Notifier
        services.AddScoped<IUserEmployeeLinkService, UserEmployeeLinkService>();
        services.AddScoped<IIdentityResolutionNotifier, IdentityResolutionNotifier>();

        return services;
    }
}
