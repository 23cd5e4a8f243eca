/*
 * Creates the main database context for Entity Framework Core design-time tools such as
 * migrations. It reads the connection string from JSON settings files.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Configuration;

namespace WelveLia.Infrastructure.Persistence.Context;
public class PSDatabaseContextFactory : IDesignTimeDbContextFactory<PSDatabaseContext>
{
    public PSDatabaseContext CreateDbContext(string[] args)
    {
        // Settings files are looked up in the current working directory, so the tools must run
        // where appsettings.json is found.
        var basePath = Directory.GetCurrentDirectory();
        var configuration = new ConfigurationBuilder()
            .SetBasePath(basePath)
            .AddJsonFile("appsettings.json", false)
            .AddJsonFile("appsettings.Development.json", true)
            .Build();

        // The named PSDatabase connection string takes priority over
        // DatabaseSettings:ConnectionString. If neither is set, an exception is thrown.
        string connectionString = configuration.GetConnectionString("PSDatabase")
                                   ?? configuration["DatabaseSettings:ConnectionString"]
                                   ?? throw new InvalidOperationException("Connection string not found in appsettings.json");

        var optionsBuilder = new DbContextOptionsBuilder<PSDatabaseContext>();
        
        optionsBuilder.UseNpgsql(connectionString);

        return new PSDatabaseContext(optionsBuilder.Options);
    }
}
