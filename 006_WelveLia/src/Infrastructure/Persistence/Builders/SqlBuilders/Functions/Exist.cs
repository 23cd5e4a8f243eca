/*
 * Wraps the SQL built by a select query builder in an EXISTS(...) expression, optionally followed
 * by an alias rendered by the base builder's WithAlias. WithExist must be called before building,
 * because GenerateSql throws when no select builder has been set.
 */
namespace WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Functions;

using Base;
using Enums;
using LinqToDB;
using System.Data.Common;

/// <summary>
/// Конструктор EXISTS выражнения
/// </summary>
/// <param name="sqlDialect"></param>
public class Exist(ISqlDialect sqlDialect) : BaseQueryBuilder(sqlDialect)
{
   private ActionsQueryBuilders.SelectQueryBuilder? _selectQueryBuilder;
   private string? _alias;

	/// <summary>
	/// Добавляет EXISTS выражение
	/// </summary>
	/// <param name="selectQueryBuilder"></param>
	/// <param name="alias">Синоним отсутствуюший по умолчанию</param>
	/// <returns></returns>
	public Exist WithExist(ActionsQueryBuilders.SelectQueryBuilder selectQueryBuilder, string? alias = null)
    {
        // A second call replaces both the builder and the alias, so the last call wins and an
        // omitted alias clears an earlier one.
        _selectQueryBuilder = selectQueryBuilder;
        _alias = alias;
        return this;
	}

	/// <inheritdoc />
	protected override SqlQueryType SqlQueryType => SqlQueryType.Function;
    
	/// <inheritdoc />
	public override IEnumerable<DbParameter> GetParameters() => [];

	/// <inheritdoc />
	protected override string GenerateSql()
    {
        // Building before WithExist stops here with a LinqToDBException instead of emitting an
        // empty EXISTS().
        if (_selectQueryBuilder is null)
        {
            throw new LinqToDBException("Select query builder is null");
        }
        return $"EXISTS({_selectQueryBuilder?.Build()}){WithAlias(_alias)}";
    }
}
