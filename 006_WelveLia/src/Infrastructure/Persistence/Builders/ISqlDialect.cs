using System.Data.Common;
using WelveLia.Application.Specifications.DataSet;

namespace WelveLia.Infrastructure.Persistence.Builders;

/// <summary>
/// Диалект текущей базы данных
/// </summary>
public interface ISqlDialect
{
    /// <summary>
    /// Quote names through the dialect so generated SQL follows the current database's rules.
    /// </summary>
    string QuoteIdentifier(string identifier);
    
    bool IsQuotedIdentifier(string identifier);
    
    string TryQuoteIdentifier(string identifier);
    
    string FormatParameterName(string parameterName);
    
    string FormatParameterName(int parameterName);

    /// <summary>
    /// Создать DBParameter для ADO.NET, с конвертированием типов без потери точности 
    /// </summary>
    DbParameter CreateParameter(string name, object value);
    
    string GetStringDelimiter();
    
    string GetSqlDataType(Type clrType);

    /// <summary>
    /// Maps the shared FilterOperator onto this dialect's SQL operator text.
    /// </summary>
    string GetSqlOperator(FilterOperator op);
}
