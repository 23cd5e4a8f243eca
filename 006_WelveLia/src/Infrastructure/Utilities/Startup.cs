/*
 * Registers the clock and random-number providers as singletons. Neither holds per-instance state,
 * so one instance of each is shared for the application's lifetime.
 */
using WelveLia.Application.Interfaces.Core.Utilits;
using Microsoft.Extensions.DependencyInjection;

namespace WelveLia.Infrastructure.Utilities;

public static class Startup
{
    public static IServiceCollection AddUtilities(this IServiceCollection services)
    {
        services.AddSingleton<
            IDateTimeProvider,
            DateTimeProvider>();

        services.AddSingleton<
            IRandomGenerator,
            BasicRandomGenerator>();

        return services;
    }
}
