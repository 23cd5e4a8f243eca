/*
 * Registers the personal-access-token, JWT and user-token services, then sets up ASP.NET Core
 * Identity for ApplicationUser and ApplicationRole on the PSDatabaseContext store with localized
 * error messages. AddIdentity returns the same collection, so further registrations can chain
 * after it.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Resources;
using WelveLia.Services.Core.Auth;
using WelveLia.Services.Interfaces.Core.Identity;
using WelveLia.Services;
namespace WelveLia.Infrastructure.Identity;
internal static class Startup
{
    internal static IServiceCollection AddIdentity(this IServiceCollection services, IConfiguration config)
    {
        // Scoped lifetime gives each request scope its own instance of every token service.
        services.AddScoped<IUserTokenService, UserTokenService>()
            .AddScoped<IJwtSecurityTokenService, JwtSecurityTokenService>()
            .AddScoped<IPersonalAccessTokenHasher, PersonalAccessTokenHasher>()
            .AddScoped<IPersonalAccessTokenManager, PersonalAccessTokenManager>()
            .AddScoped<IPersonalAccessTokenProvider, PersonalAccessTokenProvider>()
            .AddScoped<IPersonalAccessTokenValidator, PersonalAccessTokenValidator>();

        return services
            .AddIdentity<ApplicationUser, ApplicationRole>(SetIdentityOptions)
            .AddEntityFrameworkStores<PSDatabaseContext>()
            .AddRoles<ApplicationRole>()
            .AddDefaultTokenProviders()
            .AddTokenProvider<DataProtectorTokenProvider<ApplicationUser>>(TokenOptions.DefaultProvider)
            .AddErrorDescriber<MultilanguageIdentityErrorDescriber>()
            .Services;
    }

    private static void SetIdentityOptions(IdentityOptions identityOptions)
    {
        // With these settings the only password rule left is a length of at least one, so any
        // non-empty string passes Identity's built-in password validator.
        identityOptions.Password.RequiredLength = 1;
        identityOptions.Password.RequireNonAlphanumeric = false;
        identityOptions.Password.RequireLowercase = false;
        identityOptions.Password.RequireUppercase = false;
        identityOptions.Password.RequireDigit = false;
        // Several users may share one email address, so a lookup by email cannot assume a single
        // match.
        identityOptions.User.RequireUniqueEmail = false;
    }
}
