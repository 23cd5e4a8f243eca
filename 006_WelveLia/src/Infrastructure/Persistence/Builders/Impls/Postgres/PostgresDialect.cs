/*
 * Supplies the PostgreSQL-specific text used by the SQL builders: double-quoted identifiers,
 * "@"-prefixed parameter names, Npgsql parameter objects, CLR-to-column type names and filter
 * operator symbols. TryQuoteIdentifier combines IsQuotedIdentifier and QuoteIdentifier.
 * CreateParameter names its parameter through FormatParameterName, so the parameter's name matches
 * its placeholder in the SQL text.
 */
using System.Data.Common;
using Npgsql;
using WelveLia.Application.Specifications.DataSet;

namespace WelveLia.Infrastructure.Persistence.Builders.Impls.Postgres;

public class PostgresDialect : ISqlDialect
{
    public string QuoteIdentifier(string identifier)
    {
        // Each embedded double quote is doubled, so my"col becomes "my""col". A null identifier
        // gives two bare quote characters, because the null-conditional result is concatenated as
        // an empty string.
        return "\"" + identifier?.Replace("\"", "\"\"") + "\"";
    }

    public bool IsQuotedIdentifier(string identifier)
    {
        if (identifier == null || identifier.Length == 0)
            return false;

        // Only the first and last characters are checked. The two-character minimum keeps a lone
        // quote character from counting as quoted.
        return identifier.Length >= 2 && identifier[0] == '"' && identifier[identifier.Length - 1] == '"';
    }

    public string TryQuoteIdentifier(string identifier)
    {
        if (IsQuotedIdentifier(identifier))
        {
            return identifier;
        }

        return QuoteIdentifier(identifier);
    }

    public string FormatParameterName(string parameterName)
    {
        return "@" + parameterName;
    }

    public string FormatParameterName(int parameterName) => $"@{parameterName}";

    public DbParameter CreateParameter(string name, object? value)
    {
        // A null value is bound as DBNull.Value, which ADO.NET needs in order to send SQL NULL.
        return new NpgsqlParameter(FormatParameterName(name), value ?? DBNull.Value);
    }

    public string GetStringDelimiter()
    {
        return "'";
    }

    public string GetSqlDataType(Type clrType) =>
    clrType == typeof(int) ? "INTEGER" :
    clrType == typeof(long) ? "BIGINT" :
    clrType == typeof(short) ? "SMALLINT" :
    clrType == typeof(Guid) ? "UUID" :
    clrType == typeof(string) ? "TEXT" :
    clrType == typeof(bool) ? "BOOLEAN" :
    clrType == typeof(DateTime) ? "TIMESTAMP" :
    throw new NotSupportedException($"Тип данных {clrType.Name} не поддерживается PostgreSQL.");

    /// <summary>
    /// The two case-insensitive variants begin with a ::text cast. Whatever precedes the operator
    /// is cast to text before ILIKE runs.
    /// </summary>
    public string GetSqlOperator(FilterOperator op) => op switch
    {
        FilterOperator.Equal => "=",
        FilterOperator.NotEqual => "<>",
        FilterOperator.GreaterThan => ">",
        FilterOperator.GreaterThanOrEqual => ">=",
        FilterOperator.LessThan => "<",
        FilterOperator.LessThanOrEqual => "<=",
        FilterOperator.Like => "LIKE",
        FilterOperator.NotLike => "NOT LIKE",
        FilterOperator.In => "IN",
        FilterOperator.NotIn => "NOT IN",
        FilterOperator.ILike => "ILIKE",
        FilterOperator.NotILike => "NOT ILIKE",
        FilterOperator.CasInsensLike => "::text ILIKE",
        FilterOperator.CasInsensNotLike => "::text NOT ILIKE",
        _ => throw new NotSupportedException("Фильтр не подерживается PostgreSQL.")
    };
}
