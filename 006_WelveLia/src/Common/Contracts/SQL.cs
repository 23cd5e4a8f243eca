/*
 * Holds shared SQL building blocks: a default schema name, a column limit for PostgreSQL, and a
 * set of keyword and phrase constants meant to be joined into query text. Nothing here builds or
 * checks SQL; each constant is the bare text with no surrounding spaces, so callers must add
 * separators, parentheses and identifiers themselves. The keyword set mixes dialects, for example
 * LIMIT and LEFT JOIN LATERAL next to TOP, OUTER APPLY and EXEC, so a constant's presence does not
 * mean every target database accepts it.
 */
namespace WelveLia.Common.Contracts;

public static class SQL
{
	/// <summary>
	/// A static field rather than a const, so it can be reassigned at run time and every later
	/// reader sees the new value.
	/// </summary>
	public static string SchemaName = "DataSetWarehouse";

	public static class MaxNumberOfColumns
	{
		/// <summary>
		/// PostgreSQL's per-table column cap; being a const, its value is copied into callers when
		/// they compile, so a change needs them rebuilt.
		/// </summary>
		public const int POSTGRESQL = 1600;
	}

	/// <summary>
	/// Set of common OLAP, SQL, statemant words to wrap in <see cref="string"/>
	/// </summary>
	public static class Words
	{
		/// <summary>
		/// SQL select statements word
		/// </summary>
		public const string SELECT = "SELECT";

		/// <summary>
		/// SQL from statements word
		/// </summary>
		public const string FROM = "FROM";

		/// <summary>
		/// SQL join statements word
		/// </summary>
		public const string JOIN = "JOIN";

		/// <summary>
		/// SQL where statements word
		/// </summary>
		public const string WHERE = "WHERE";

		/// <summary>
		/// SQL or statements word
		/// </summary>
		public const string OR = "OR";

		/// <summary>
		/// SQL and statements word
		/// </summary>
		public const string AND = "AND";

		/// <summary>
		/// SQL as statements word
		/// </summary>
		public const string AS = "AS";

		/// <summary>
		/// SQL on statements word
		/// </summary>
		public const string ON = "ON";

		public const string LIKE = "LIKE";

		public const string GROUP_BY = "GROUP BY";

		public const string HAVING = "HAVING";

		public const string ORDER_BY = "ORDER BY";

		public const string LIMIT = "LIMIT";

		public const string OFFSET = "OFFSET";

		public const string ROWS = "ROWS";

		/// <summary>
		/// Skips zero rows; SQL Server requires an OFFSET clause before FETCH NEXT, so this lets
		/// paging text be added without a real offset.
		/// </summary>
		public const string DEFAULT_OFFSET = "OFFSET 0 ROWS";

		public const string ROWS_ONLY = "ROWS ONLY";

		public const string FETCH_NEXT = "FETCH NEXT";

		/// <summary>
		/// A join condition that every row pair meets, so a JOIN using it returns all combinations,
		/// like a cross join.
		/// </summary>
		public const string ON_TRUE = "ON 1 = 1";

		public const string GROUP_BY_GROUPING_SETS = "GROUP BY GROUPING SETS";

		public const string UNIQUE = "UNIQUE";

		public const string NULL = "NULL";

		public const string NULLIF = "NULLIF";

		public const string IS_NULL = "IS NULL";

		public const string IS_NOT_NULL = "IS NOT NULL";

		public const string COALESCE = "COALESCE";

		public const string UNION_ALL = "UNION ALL";

		public const string DISTINCT = "DISTINCT";

		public const string INTERSECT = "INTERSECT";

		public const string EXCEPT = "EXCEPT";

		public const string ASC = "ASC";

		public const string DESC = "DESC";

		public const string NULLS_FIRST = "NULLS FIRST";

		public const string NULLS_LAST = "NULLS LAST";

		public const string SELECT_ALL = "SELECT *";

		public const string WITH = "WITH";

		public const string COUNT = "COUNT";

		public const string COUNT_ALL = "COUNT(*)";

		public const string DROP = "DROP";

		public const string CREATE = "CREATE";

		public const string ALTER = "ALTER";

		public const string TABLE = "TABLE";

		public const string IF_EXISTS = "IF EXISTS";

		public const string IF_NOT_EXISTS = "IF NOT EXISTS";

		public const string INSERT = "INSERT";

		public const string INTO = "INTO";

		public const string VALUES = "VALUES";

		public const string ENGINE = "ENGINE";

		public const string DATABASE = "DATABASE";

		public const string SCHEMA = "SCHEMA";

		public const string RENAME = "RENAME";

		public const string TO = "TO";

		public const string EXEC = "EXEC";

		/// <summary>
		/// Ends a CREATE TABLE ... AS statement so the new table takes the query's columns but no
		/// rows.
		/// </summary>
		public const string WITH_NO_DATA = "WITH NO DATA";

		public const string TOP = "TOP";

		public const string LEFT_JOIN_LATERAL = "LEFT JOIN LATERAL";

		/// <summary>
		/// Already carries the empty parentheses; the window spec, such as "(PARTITION BY a ORDER
		/// BY b)", must follow.
		/// </summary>
		public const string ROW_NUMBER_OVER = "ROW_NUMBER() OVER";

		public const string IF = "IF";

		public const string CAST = "CAST";

		public const string OUTER_APPLY = "OUTER APPLY";

		public const string TRIM = "TRIM";

		public const string IS = "IS";

		public const string OVER = "OVER";


		public const string PARTITION_BY = "PARTITION BY";

		public const string DENSE_RANK_OVER = "DENSE_RANK() OVER";

		public const string LEFT_JOIN = "LEFT JOIN";

		public const string FULL_JOIN = "FULL JOIN";

		public const string CASE = "CASE";

		public const string WHEN = "WHEN";

		public const string THEN = "THEN";

		public const string ELSE = "ELSE";

		public const string END = "END";

		public const string MIN = "MIN";

		public const string MAX = "MAX";

		public const string SUM = "SUM";

		public const string BETWEEN = "BETWEEN";

		/// <summary>
		/// LAST_VALUE usually needs an explicit frame, built from the constants below as "ROWS
		/// BETWEEN UNBOUNDED PRECEDING AND UNBOUNDED FOLLOWING", to see the whole partition rather
		/// than only up to the current row.
		/// </summary>
		public const string LAST_VALUE = "LAST_VALUE";

		public const string FIRST_VALUE = "FIRST_VALUE";

		public const string CURRENT_ROW = "CURRENT ROW";

		public const string UNBOUNDED = "UNBOUNDED";

		public const string PRECEDING = "PRECEDING";

		public const string FOLLOWING = "FOLLOWING";

		public const string PRIMARY_KEY = "PRIMARY KEY";
	}
}
