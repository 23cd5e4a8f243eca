using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations;

/// <summary>
/// Design-time factories for the EF tools (dotnet ef migrations add --context ...). Adding a
/// migration never connects; WELVELIA_TEST_PG, when set, names the database to update.
/// </summary>
internal static class DesignTimeOptions
{
    public static DbContextOptions<T> For<T>() where T : DbContext =>
        new DbContextOptionsBuilder<T>()
            .UseNpgsql(Environment.GetEnvironmentVariable("WELVELIA_TEST_PG") ?? "Host=127.0.0.1")
            .Options;
}

public class DataProtectionKeysDbContextDesignFactory : IDesignTimeDbContextFactory<DataProtectionKeysDbContext>
{
    public DataProtectionKeysDbContext CreateDbContext(string[] args) => new(DesignTimeOptions.For<DataProtectionKeysDbContext>());
}

public class TelemetryDbContextDesignFactory : IDesignTimeDbContextFactory<TelemetryDbContext>
{
    public TelemetryDbContext CreateDbContext(string[] args) => new(DesignTimeOptions.For<TelemetryDbContext>());
}

public class AuditDbContextDesignFactory : IDesignTimeDbContextFactory<AuditDbContext>
{
    public AuditDbContext CreateDbContext(string[] args) => new(DesignTimeOptions.For<AuditDbContext>());
}
