/*
 * Registers ASP.NET Core data protection with its keys stored through DataProtectionKeysDbContext.
 * The application name comes from configuration or, when that is missing, from the root path.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using WelveLia.Infrastructure.Persistence.Context;
using System.IO;

namespace WelveLia.Infrastructure.Securuty;

public static class Startup
{
    public const string ApplicationNameSettingKey = "DataProtection:ApplicationName";

    public static IServiceCollection AddDataProtection(
        this IServiceCollection services,
        string rootPath,
        IConfiguration configuration)
    {
        // Storing keys in a database allows sharing keys across multiple servers
        // and persists keys until explicitly deleted
        services
            .AddDataProtection()
            .SetApplicationName(ResolveApplicationName(rootPath, configuration[ApplicationNameSettingKey]))
            .PersistKeysToDbContext<DataProtectionKeysDbContext>();

        return services;
    }

    /// <summary>
    /// Example: a configured value of "  Portal " gives "Portal". With a null or blank setting,
    /// rootPath "/srv/app/" gives "/srv/app" where '/' is the directory separator, since every
    /// trailing separator is trimmed.
    /// </summary>
    public static string ResolveApplicationName(string rootPath, string? configuredName)
    {
        if (!string.IsNullOrWhiteSpace(configuredName))
        {
            return configuredName.Trim();
        }

        return rootPath.TrimEnd(Path.DirectorySeparatorChar);
    }
}
