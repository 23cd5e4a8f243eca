/*
 * Registers authentication and authorization services in one chained call. AddAuth binds
 * SecuritySettings and adds current-user tracking, the permission services, the custom policy
 * provider and the license handler. It then adds identity, validated JWT options, and the
 * identity, connector, OpenID and LDAP services, and ends by setting up authentication schemes.
 * JWT bearer is the default scheme and reads its token from a header or, on hub paths, from the
 * query string; a personal access token scheme reads its own header. The default authorization
 * policy accepts either scheme, while ExternalApiPolicy accepts only the personal access token.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using WelveLia.Application.Common.Interfaces;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.Interfaces.Core.Identity;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Infrastructure.Auth.AD;
using WelveLia.Infrastructure.Auth.Jwt;
using WelveLia.Infrastructure.Auth.Kerberos;
using WelveLia.Infrastructure.Auth.Ldap;
using WelveLia.Infrastructure.Auth.Policies;
using WelveLia.Infrastructure.Auth.Schemes;
using WelveLia.Infrastructure.Identity;
using WelveLia.Services;
using WelveLia.Services.Core.Audit;
using WelveLia.Services.Core.Auth;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity;
using WelveLia.Shared.Interfaces.Services;
using WelveLia.Services.Core.Identity.ImportLdapGroupAndUsers;
using WelveLia.DTOs.Core.Identity.UserConnector;
using WelveLia.DTOs.Core.Identity.UserGroup;
using LdapUserConnectorService = WelveLia.Services.LdapUserConnectorService;

namespace WelveLia.Infrastructure.Auth;

internal static class Startup
{
    /// <summary>
    /// Each helper returns the collection so the chain continues; AddOptions returns an
    /// OptionsBuilder, which is why the chain goes back through its Services property.
    /// </summary>
    internal static IServiceCollection AddAuth(this IServiceCollection services, IConfiguration config)
        => services
            .Configure<SecuritySettings>(config.GetSection(nameof(SecuritySettings)))
            .AddCurrentUser()
            .AddPermissions()
            .AddIdentity(config)
            .AddOptions<JwtSettings>()
            .BindConfiguration($"{nameof(SecuritySettings)}:{nameof(SecuritySettings.JwtSettings)}")
            .ValidateDataAnnotations()
            .ValidateOnStart()
            .Services
            .AddSingleton<IConfigureOptions<JwtBearerOptions>, ConfigureJwtBearerOptions>()
            .AddScoped<IAuthService, AuthService>()
            .AddScoped<IUsersService, UsersService>()
            .AddScoped<IProfileService, ProfileService>()
            .AddScoped<IUserQueryService, UserQueryService>()
            .AddScoped<AuditService>()
            .AddScoped<IUserConnectorService<LdapUserConnectorDTO>, LdapUserConnectorService>()
            .AddScoped<IUserConnectorService<OpenIdUserConnectorDTO>, OpenIdUserConnectorService>()
            .AddScoped<UserConnectorService>()
            .AddScoped<ITokenLifetimeSettingValueExtension, SettingsService>()
            .AddScoped<ISettingsService, SettingsService>()
            .AddScoped<WelveLia.Services.AiAssistant.IAiAssistantValidationService, WelveLia.Services.AiAssistant.AiAssistantValidationService>()
            .AddScoped<IAccessPolicyService, WelveLia.Services.Core.AccessRules.AccessPolicyService>()
            .AddScoped<KerberosAuthTicketValidator>()
            .AddSingleton<ActiveDirectoryProvider>()
            .AddSingleton<TokenLifetimeService>()
            .AddScoped<ILdapProvider, LdapProvider>()
            .AddScoped<IOpenIdProvider, OpenIdProvider>()
            .AddScoped<OpenIdExceptionFilter>()
            .AddScoped<OpenIdErrorDescriptionStore>()
            .AddTransient<OpenIdErrorsHandler>()
            .AddHttpClient("OpenId")
                .AddHttpMessageHandler<OpenIdErrorsHandler>().Services
            .AddScoped<IUserGroupService<UserGroupDto>, UserGroupService>()
            .AddScoped<IUserGroupRelationshipsService, UserGroupRelationshipsService>()
            .AddScoped<IImportGroupAndUsersService, ImportLdapGroupAndUsersService>()
            .AddScoped<IImportUserService, ImportUserService>()
            .AddScoped<ILdapCronSettingsService, LdapCronSettingsService>()
            .AddLocalJwtAuthorization(config);

    /// <summary>
    /// Adds CurrentUserMiddleware, registered scoped in AddCurrentUser, to the request pipeline.
    /// </summary>
    internal static IApplicationBuilder UseCurrentUser(this IApplicationBuilder app) =>
        app.UseMiddleware<CurrentUserMiddleware>();

    private static IServiceCollection AddCurrentUser(this IServiceCollection services) =>
        services
            .AddScoped<CurrentUserMiddleware>()
            .AddScoped<ICurrentUser, CurrentUser>()
            .AddScoped<ICurrentUserInitializer>(sp => (ICurrentUserInitializer)sp.GetRequiredService<ICurrentUser>());

    private static IServiceCollection AddPermissions(this IServiceCollection services) =>
        services
            .AddScoped<Application.Interfaces.Core.Security.IPermissionService, WelveLia.Services.Core.AccessRules.Permissions.EnterprisePermissionService>()
            .AddScoped<Application.Interfaces.Core.Security.IResourceAccessesService, WelveLia.Services.Core.AccessRules.ResourceAccesses.EnterpriseResourceAccessesService>()
            .AddScoped<Application.Interfaces.Core.Security.IAccessRuleNamingService, WelveLia.Services.Core.AccessRules.AccessRuleNamingService>()
            .AddSingleton<IAuthorizationPolicyProvider, PermissionPolicyProvider>()
            .AddScoped<IAuthorizationHandler, LicenseAuthorizationHandler>();

    private static IServiceCollection AddLocalJwtAuthorization(this IServiceCollection services, IConfiguration config)
    {
        // Reads SecuritySettings directly at registration, outside the options system, because the
        // signing key is needed now to build the validation parameters.
        var securitySettings = config.GetSection(nameof(SecuritySettings)).Get<SecuritySettings>();
        // If the key is missing, Encoding.UTF8.GetBytes throws ArgumentNullException here, at
        // startup.
        var securityKey = new SymmetricSecurityKey(System.Text.Encoding.UTF8.GetBytes(securitySettings?.JwtSettings?.Key!));

        services.AddAuthorization(options =>
        {
            // Naming both schemes makes the default policy authenticate with each scheme and
            // accept a user from either.
            var policyBuilder = new AuthorizationPolicyBuilder(JwtBearerDefaults.AuthenticationScheme, "Personal Access Token");
            options.DefaultPolicy = policyBuilder.RequireAuthenticatedUser().Build();

            options.AddPolicy("ExternalApiPolicy", policy =>
            {
                policy.AddAuthenticationSchemes("Personal Access Token")
                    .RequireAuthenticatedUser();
            });
        });


        // JWT bearer is the default authentication scheme; the personal access token scheme runs
        // only where a policy names it, as the default policy and ExternalApiPolicy do.
        services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
            .AddJwtBearer(options =>
            {
                options.RequireHttpsMetadata = true;
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    LifetimeValidator = (before, expires, token, param) =>
                    {
                        return expires != null && expires > DateTime.UtcNow;
                    },
                    ValidateAudience = false,
                    ValidateIssuer = false,
                    ValidateActor = false,
                    ValidateLifetime = true,
                    IssuerSigningKey = securityKey,
                    ValidateIssuerSigningKey = true
                };
                options.Events = new JwtBearerEvents
                {
                    OnMessageReceived = context =>
                    {
                        // Browsers cannot set headers on WebSocket connections, so hub clients
                        // pass the token as access_token in the query string.
                        var accessToken = context.Request.Query["access_token"];

                        // If the request is for our hub...
                        var path = context.HttpContext.Request.Path;
                        // Query tokens are used only on /actionhub and /hubs paths; everywhere
                        // else the Authorization header is read.
                        if (!string.IsNullOrEmpty(accessToken) &&
                            (path.StartsWithSegments("/actionhub") || path.StartsWithSegments("/hubs")))
                        {
                            // Read the token out of the query string
                            context.Token = accessToken;
                        }
                        else if (context.HttpContext.Request.Headers.ContainsKey("Authorization"))
                        {
                            // Drops the first seven characters, the length of "Bearer ", so
                            // "Bearer abc" yields "abc".
                            context.Token = context.HttpContext.Request.Headers["Authorization"]
                                .ToString()
                                .Substring("Bearer ".Length);
                        }

                        return Task.CompletedTask;
                    }
                };
            })
            .AddScheme<PersonalAccessTokenScheme.Options, PersonalAccessTokenScheme.Handler>("Personal Access Token", options =>
            {
                // Personal access tokens are read from the Personal-Access-Token header rather
                // than from Authorization.
                options.TokenHeader = "Personal-Access-Token";
            });

        return services;
    }
}
