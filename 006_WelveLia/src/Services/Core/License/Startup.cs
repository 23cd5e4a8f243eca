/*
 * Registers the licensing services with dependency injection, all as scoped, so each request scope
 * gets its own instances; the config provider keeps its loaded licence config in static fields, so
 * that cache is shared across scopes.
 */
using Microsoft.Extensions.DependencyInjection;
using WelveLia.AI.Services.BusinessProcesses;
using WelveLia.Services.Core.License.PM;
using WelveLia.Services.Core.License.PS;
using WelveLia.Services.Core.License.TM;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Licensing;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Services.Core.License;

internal static class Startup
{
  internal static IServiceCollection AddLicensing(this IServiceCollection services)
	{
        // Register core licensing services
        services.AddScoped<ILicenseConfigProvider, CachedLicenseConfigProvider>();
        services.AddScoped<ILicensesService, PS.EnterpriseLicensesService>();
        services.AddScoped<ITMLicensesService, TM.TMLicensesService>();
        services.AddScoped<IPMLicensesService, PM.PMLicensesService>();

        // Register both concrete and interface types
        services.AddScoped<BusinessProcessLicenseAvailability>();
        // Resolves the interface through the concrete registration, so both types yield the same
        // instance within one scope rather than two separate ones.
        services.AddScoped<IBusinessProcessLicenseAvailability>(provider => 
            provider.GetRequiredService<BusinessProcessLicenseAvailability>());

        services.AddScoped<ILicenseCheckerService, PS.EnterpriseLicenseCheckerService>();


        return services;
    }
}
