/*
 * Holds the provider key that the dialect factory matches on, plus startup extensions that
 * register services by reflection. Every concrete class implementing the transient or scoped
 * marker interface is added to the container with the matching lifetime.
 */
using WelveLia.Application.Common.Interfaces;
using WelveLia.Common.Interfaces;

using Microsoft.Extensions.DependencyInjection;
using NLog;
using Microsoft.Extensions.Configuration;

namespace WelveLia.Infrastructure.Persistence.Common;

internal class DbProviderKeys
{
    /// <summary>
    /// Must stay lowercase, because the dialect factory compares it against a lowercased provider
    /// name.
    /// </summary>
    public const string Npgsql = "postgresql";
}
internal static class Startup
{
    internal static IServiceCollection AddServices(this IServiceCollection services) =>
        services.AddServices(typeof(ITransientService), ServiceLifetime.Transient)
            .AddServices(typeof(IScopedService), ServiceLifetime.Scoped);

    internal static IServiceCollection AddServices(this IServiceCollection services, Type interfaceType, ServiceLifetime lifetime)
    {
        // Only assemblies already loaded into the current AppDomain when this runs are scanned,
        // and dynamic ones are skipped.
        var interfaceTypes =
            AppDomain.CurrentDomain.GetAssemblies()
                .Where(assembly => !assembly.IsDynamic)
                .SelectMany(s =>
                {
                    // When some types fail to load, the exception's partial type list is used and
                    // its null entries are dropped by OfType.
                    try { return s.GetTypes(); }
                    catch (System.Reflection.ReflectionTypeLoadException ex) { return ex.Types.OfType<Type>().ToArray(); }
                })
                .Where(t => interfaceType.IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
                .Select(t => new
                {
                    Service = t.GetInterfaces().FirstOrDefault(i => i != interfaceType && interfaceType.IsAssignableFrom(i)) ?? interfaceType,
                    Implementation = t
                });

        foreach (var type in interfaceTypes)
        {
            services.AddService(type.Service!, type.Implementation, lifetime);
        }

        return services;
    }

    /// <summary>
    /// Only Transient and Scoped arrive from AddServices; any value outside the three lifetimes
    /// throws ArgumentException.
    /// </summary>
    internal static IServiceCollection AddService(this IServiceCollection services, Type serviceType, Type implementationType, ServiceLifetime lifetime) =>
        lifetime switch
        {
            ServiceLifetime.Transient => services.AddTransient(serviceType, implementationType),
            ServiceLifetime.Scoped => services.AddScoped(serviceType, implementationType),
            ServiceLifetime.Singleton => services.AddSingleton(serviceType, implementationType),
            _ => throw new ArgumentException("Invalid lifeTime", nameof(lifetime))
        };
}
