/*
 * Applies all pending FluentMigrator migrations synchronously by resolving the migration runner
 * from the service provider and migrating up.
 */
using System;
using FluentMigrator.Runner;
using Microsoft.Extensions.DependencyInjection;

namespace WelveLia.Infrastructure.Persistence.Initialization
{
    public class DataSetMigrationsInitializer
    {
        private readonly IServiceProvider _serviceProvider;

        public DataSetMigrationsInitializer(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public void Initialize()
        {
            // GetRequiredService throws if no runner is registered.
            IMigrationRunner runner = _serviceProvider.GetRequiredService<IMigrationRunner>();
            runner.MigrateUp();
        }
    }
}
