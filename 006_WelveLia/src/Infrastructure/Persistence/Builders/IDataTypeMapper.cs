namespace WelveLia.Infrastructure.Persistence.Builders;

/// <summary>
/// Маппинг типов данных для БД
/// </summary>
public interface IDataTypeMapper
{
    string MapToDatabaseType(string simpleType);
    
    /// <summary>
    /// Overload for CLR types; both overloads must agree for the same type.
    /// </summary>
    string MapToDatabaseType(Type netType);
    
    string MapToLocalizeType(string dataType);
}
