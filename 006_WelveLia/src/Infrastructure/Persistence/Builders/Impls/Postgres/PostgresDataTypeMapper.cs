/*
 * Translates type names into PostgreSQL column types and into localized display names. One
 * overload matches a simple type keyword case-insensitively, another looks up a .NET Type in a
 * table, and MapToLocalizeType hands the name to the injected localizer. Any input outside the
 * listed cases throws and gets no default type.
 */
using Microsoft.Extensions.Localization;

namespace WelveLia.Infrastructure.Persistence.Builders.Impls.Postgres;

public class PostgresDataTypeMapper : IDataTypeMapper
{
    private readonly IStringLocalizer<SharedResource> _localizer;

    public PostgresDataTypeMapper(IStringLocalizer<SharedResource> localizer)
    {
        _localizer = localizer;
    }


    /// <summary>
    /// The input is lowercased before matching, so "Text" and "TEXT" both map to TEXT. The keywords
    /// text, link, list and icon all share the TEXT column type.
    /// </summary>
    public string MapToDatabaseType(string simpleType) => simpleType.ToLower() switch
    {
        "text" => "TEXT",
        "link" => "TEXT",
        "list" => "TEXT",
        "icon" => "TEXT",
        "integer" => "INTEGER",
        "decimal" => "DECIMAL(18,2)",
        "boolean" => "BOOLEAN",
        _ => throw new NotSupportedException("Unsupported SimpleDataType: " + simpleType)
    };

    public string MapToDatabaseType(Type netType)
    {
        // The table is rebuilt on every call. Lookup uses the exact Type, so int? or a derived
        // type has no entry and reaches the exception branch.
        Dictionary<Type, string> sqlTypes = new()
        {
            { typeof(string), "TEXT" },
            { typeof(bool), "BOOLEAN" },
            { typeof(int), "INTEGER" },
            { typeof(decimal), "DECIMAL(18,2)" },
            { typeof(Guid), "UUID" }
        };

        if (sqlTypes.TryGetValue(netType, out var sqlType))
        {
            return sqlType;
        }
        else
        {
            // The error message names only the short Type.Name, not the namespace-qualified name.
            throw new ArgumentException("Нет соответствия для типа .NET: " + netType.Name);
        }
    }


    /// <summary>
    /// Данная функция используется для получения локализованных типов
    /// </summary>
    /// <exception cref="NotSupportedException"></exception>
    public string MapToLocalizeType(string dataType) => dataType.ToLower() switch
    {
        "varchar(1000)" => _localizer[dataType],
        "text" => _localizer[dataType],
        "int" => _localizer[dataType],
        "integer" => _localizer[dataType],
        "decimal" => _localizer[dataType],
        "boolean" => _localizer[dataType],
        "icon" => _localizer[dataType],
        "link" => _localizer[dataType],
        "list" => _localizer[dataType],
        _ => throw new NotSupportedException("Unsupported dataType: " + dataType)
    };
}
