/*
 * Registers FluentMigrator for PostgreSQL, reading the connection string from DatabaseSettings
 * when the runner is built and discovering migrations in the assembly that holds DropUniqIndex.
 */
using FluentMigrator.Runner;
using Microsoft.Extensions.Options;
using WelveLia.Infrastructure.Persistence;
using WelveLia.Helpers;
using WelveLia.Migrations.DataSet;

namespace WelveLia.Infrastructure.FluentMigrator;

public static class Startup
{
    public static IServiceCollection AddFluentMigrator(this IServiceCollection services, 
        IHostEnvironment? environment = null)
    {
        services.AddFluentMigratorCore()
            .ConfigureRunner(rb => rb
                .AddPostgres()
                .WithGlobalConnectionString(provider => provider.GetRequiredService<IOptions<DatabaseSettings>>().Value.ConnectionString)
                .ScanIn(typeof(DropUniqIndex).Assembly)
                .For.All());

        // Console logging of migration output is added only when a development environment is
        // passed in; a null environment skips it.
        if (environment != null && environment.IsDevelopment())
        {
            services.AddLogging(lb => lb.AddFluentMigratorConsole());
        }

        return services;
    }
}
