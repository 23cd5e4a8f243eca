using EntityFrameworkCore.Triggered.Extensions;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Npgsql;
using Npgsql.EntityFrameworkCore.PostgreSQL;
using WelveLia.AI.Persistence;
using WelveLia.Application.Common.Persistence;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.Interfaces.TableManagement;
using WelveLia.Common;
using WelveLia.Infrastructure.Persistence.Builders;
using WelveLia.Infrastructure.Persistence.Builders.Impls.Postgres;
using WelveLia.Infrastructure.Persistence.Common;
using WelveLia.Infrastructure.Persistence.ConnectionString;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Infrastructure.Persistence.Initialization;
using WelveLia.Infrastructure.Persistence.Interceptors;
using WelveLia.Services.DataSets;
using WelveLia.Services.TableManagement;
using WelveLia.TaskMining.Persistence;
using WelveLia.Triggers.Cache;
using WelveLia.Triggers.Settings;
using Serilog;

namespace WelveLia.Infrastructure.Persistence;

internal static class Startup
{
    extension(IServiceCollection services)
    {
        internal IServiceCollection AddPersistence(IConfiguration config)
        {
            // PostgreSQL-specific services
            services.AddOptions<DatabaseSettings>()
                .BindConfiguration(nameof(DatabaseSettings))
                .ValidateDataAnnotations()
                .ValidateOnStart();
            
            // Database provider services
            services.AddEntityFrameworkNpgsql();
            services.AddDbContext<DataProtectionKeysDbContext>((serviceProvider, options) =>
            {
                var dbSettings = serviceProvider.GetRequiredService<IOptions<DatabaseSettings>>().Value;

                options.UseNpgsql(dbSettings.ProtectionKeysConnectionString);
#if DEBUG
                    options.EnableSensitiveDataLogging();
#endif
                },ServiceLifetime.Scoped,ServiceLifetime.Scoped);

            // Register database services
            services.AddScoped<ISqlDatabaseService, SqlDatabaseService>();
            services.AddScoped<ITableManagementService, TableManagementService>();
            // Register DataSetSchemasInitializer as a scoped service
            services.AddScoped<DataSetSchemasInitializer>();

            // Register SQL dialect based on configuration
            var dialect = SqlDialectFactory.GetDialect("PostgreSQL");
            services.AddSingleton<ISqlDialect>(dialect);
            services.AddSingleton<IDataTypeMapper, PostgresDataTypeMapper>();

            // - Registers an ExternalStorageDbContext scoped to each request,
            // - Adds ExternalStorageDbContext to the DI container maps the service type ExternalStorageDbContext
            //   to the concrete implementation ExternalStorageDbContext
            services.AddDbContext<ExternalStorageDbContext>((serviceProvider, options) =>
                {
                    var dbSettings = serviceProvider.GetRequiredService<IOptions<DatabaseSettings>>().Value;
                    
                    var connectionString = dbSettings.ExternalStorageConnectionString;

                    if (string.IsNullOrWhiteSpace(connectionString))
                    {
                        Log.Warning("External storage connection string is not set. Using default connection string.");

                        connectionString = dbSettings.ConnectionString;
                    }

                    options.UseNpgsql(connectionString);
#if DEBUG
                    options.EnableSensitiveDataLogging();
#endif
                },
                ServiceLifetime.Scoped,
                ServiceLifetime.Scoped);

            services.AddPooledDbContextFactory<TelemetryDbContext>((provider, options) =>
            {
                var dbSettings = provider.GetRequiredService<IOptions<DatabaseSettings>>().Value;

                options.UseNpgsql(dbSettings.ConnectionString);
            }, 1024);
            
            services.AddDbContext<AuditDbContext>((provider,
                options) =>
            {
                var s = provider.GetRequiredService<IOptions<DatabaseSettings>>();

                options.UseNpgsql(s.Value.ConnectionString);
            }, ServiceLifetime.Scoped, ServiceLifetime.Singleton);
            
            services.AddDbContextFactory<AuditDbContext>((serviceProvider, options) =>
            {
                var dbSettings = serviceProvider.GetRequiredService<IOptions<DatabaseSettings>>().Value;
            
                options.UseNpgsql(dbSettings.ConnectionString);
            });

            // AI subsystem - separate database (WelveLia_AI)
            services.AddDbContext<AiDbContext>((options) =>
            {
                var aiConnectionString = AiConnectionString.Resolve(config);
                options.UseNpgsql(aiConnectionString,
                    npg =>
                    {
                        npg.UseVector();
                        npg.MigrationsAssembly("WelveLia.AI");
                    });
                options.ConfigureWarnings(w => w.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.RelationalEventId.PendingModelChangesWarning));
            },
            ServiceLifetime.Scoped,
            ServiceLifetime.Scoped);

            // Task Mining subsystem. Schema applied by EF migrations.
            services.AddDbContext<TaskMiningDbContext>((provider, options) =>
                {
                    var s = provider.GetRequiredService<IOptions<DatabaseSettings>>();
                    options.UseNpgsql(s.Value.ConnectionString, npg => npg.MigrationsAssembly("WelveLia.TaskMining"));
                    options.ConfigureWarnings(w => w.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.RelationalEventId.PendingModelChangesWarning));
                },
                ServiceLifetime.Scoped,
                ServiceLifetime.Scoped);

            services.AddScoped<IConnectionStringValidator, ConnectionStringValidator>();

            services
                .AddInterceptors()
                .AddTriggers()
                .AddScoped<ApplicationDbInitializer>()
                .AddScoped<ApplicationDbSeeder>()
                .AddScoped<DataSetMigrationsInitializer>()
                .AddServices(typeof(ICustomSeeder),ServiceLifetime.Transient)
                .AddTransient<CustomSeederRunner>();

            return services;
        }


        internal IServiceCollection AddInterceptors()
        {
            return services
                .AddScoped<AuditEntitySaveChangesInterceptor>()
                .AddScoped<AuditSaveChangesInterceptor>()
                .AddScoped<AuditIdentityUserInterceptor>()
                .AddScoped<ShareToSelfInterceptor>();
        }
        
        internal IServiceCollection AddTriggers()
        {
            NpgsqlConnection.GlobalTypeMapper.EnableDynamicJson();
            services.AddDbContext<PSDatabaseContext>((serviceProvider, optionsBuilder) =>
            {
                var dbSettings = serviceProvider.GetRequiredService<IOptions<DatabaseSettings>>().Value;
                
                optionsBuilder.UseNpgsql(dbSettings.ConnectionString, npg => npg.UseVector());

                optionsBuilder.AddInterceptors(serviceProvider.GetRequiredService<AuditEntitySaveChangesInterceptor>());
                optionsBuilder.AddInterceptors(serviceProvider.GetRequiredService<AuditSaveChangesInterceptor>());
                optionsBuilder.AddInterceptors(serviceProvider.GetRequiredService<AuditIdentityUserInterceptor>());
                optionsBuilder.AddInterceptors(serviceProvider.GetRequiredService<ShareToSelfInterceptor>());
                optionsBuilder.AddInterceptors(new PatInvalidationInterceptor(serviceProvider));
                optionsBuilder.AddInterceptors(new UserSessionsInterceptor(serviceProvider));

                optionsBuilder.UseApplicationServiceProvider(serviceProvider);
                
                optionsBuilder.UseTriggers(triggers =>
                {
                    triggers.AddTrigger<SettingsUpdatedTrigger>();
                    triggers.AddTrigger<RemoveCacheResource>();  
                });
            }, ServiceLifetime.Scoped, ServiceLifetime.Scoped);

            return services;
        }
    }
}
