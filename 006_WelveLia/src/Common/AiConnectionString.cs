using Microsoft.Extensions.Configuration;

namespace WelveLia.Common;

/// <summary>
/// Resolves the pgvector-enabled PostgreSQL connection string for the
/// AI memory subsystem.
/// <para/>
/// Reads <c>Ai:Memory:Postgres:ConnectionString</c> from configuration.
/// If absent, falls back to <c>DatabaseSettings:ConnectionString</c>.
/// </summary>
public static class AiConnectionString
{
    public static string Resolve(IConfiguration configuration)
    {
        var conn = configuration["Ai:Memory:Postgres:ConnectionString"];
        // A whitespace-only value counts as missing. When both keys are missing, the result is an
        // empty string, never null.
        if (!string.IsNullOrWhiteSpace(conn))
            return conn;

        return configuration["DatabaseSettings:ConnectionString"] ?? string.Empty;
    }
}
