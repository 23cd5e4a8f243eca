/*
 * Fills gaps in configuration from a shared defaults table, leaving services untouched.
 */
namespace WelveLia.Infrastructure.Configurations
{
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;

    internal static class Startup
    {
        internal static IServiceCollection SetDefaultConfigValues(
            this IServiceCollection services,
            IConfiguration config)
        {
            foreach (var kv in WelveLia.Common.Constants.DEFAULT_VALUE_CONFIG)
            {
                if (string.IsNullOrEmpty(config.GetSection(kv.Key).Value))
                {
                    // Writes into the live configuration, so later reads of this key see the
                    // default. A key set to an empty string is replaced too.
                    config[kv.Key] = kv.Value;
                }
            }

            return services;
        }
    }
}
