using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Base;

namespace WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Interfaces;

/// <summary>
/// Covariant in T, so a builder of a derived type can be used as one of its base type; each method
/// returns T, allowing chaining.
/// </summary>
public interface ITableQueryBuilder<out T> where T : BaseQueryBuilder
{
    /// <summary>
    /// Установка целевой таблицы запроса
    /// </summary>
    /// <param name="tableName">Имя таблицы без кавычек</param>
    T WithTableName(string tableName);

    /// <summary>
    /// Установка целевой таблицы запроса
    /// </summary>
    /// <param name="tableName">Имя таблицы без кавычек</param>
    /// <param name="alias">Алиас для таблицы</param>
    T WithTableName(string tableName, string alias);
}
