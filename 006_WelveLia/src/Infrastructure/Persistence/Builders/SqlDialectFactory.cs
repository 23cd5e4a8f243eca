/*
 * Maps a provider name to an SQL dialect after lowercasing it, so the match ignores case. Only the
 * PostgreSQL key yields a dialect; any other name throws NotSupportedException.
 */
using WelveLia.Infrastructure.Persistence.Builders.Impls.Postgres;
using WelveLia.Infrastructure.Persistence.Common;
namespace WelveLia.Infrastructure.Persistence.Builders;

using System;

public static class SqlDialectFactory
{
    public static ISqlDialect GetDialect(string providerName)
    {
        var name = providerName.ToLower();
        if (name == DbProviderKeys.Npgsql)
        {
            return new PostgresDialect();
        }
        else
        {
            throw new NotSupportedException($"СУБД с провайдером '{providerName}' не поддерживается.");
        }
    }
}
