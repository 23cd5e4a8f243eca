/*
 * Adds configuration sources to the host in order: the required appsettings.json, the optional
 * environment and compatibility JSON files, user secrets in Development only, then environment
 * variables. Later sources override earlier keys, so environment variables win.
 */
namespace WelveLia.Configurations;

internal static class Startup
{
    internal static IHostBuilder AddConfigurations(this IHostBuilder host)
    {
        host.ConfigureAppConfiguration((context, config) =>
        {
            var env = context.HostingEnvironment;

            // The reloadOnChange option rereads these files when they change on disk.
            config.AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                  .AddJsonFile($"appsettings.{env.EnvironmentName}.json", optional: true, reloadOnChange: true)
                  .AddJsonFile("Configurations/compatibility.json", optional: true, reloadOnChange: true);

            if (env.IsDevelopment())
                config.AddUserSecrets<Program>(optional: true);

            config.AddEnvironmentVariables();
        });

        return host;
    }
}
