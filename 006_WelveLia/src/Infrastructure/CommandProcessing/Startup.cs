/*
 * Registers the command factory and the command invoker with scoped lifetime, so each
 * dependency-injection scope gets its own pair, and returns the collection for chaining.
 */
using Microsoft.Extensions.DependencyInjection;
using WelveLia.Application.Commands.DataSets.Implementations;
using WelveLia.Application.Commands.DataSets.Interfaces;
using WelveLia.Commands;
namespace WelveLia.Infrastructure.CommandProcessing;

public static class Startup
{
    internal static IServiceCollection AddCommandProcessing(
        this IServiceCollection services)
    {
        services.AddScoped<ICommandFactory, CommandFactory>();
        services.AddScoped<ICommandInvoker, CommandInvoker>();
        return services;
    }
}
