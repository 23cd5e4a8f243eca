namespace WelveLia.Application.Specifications.DataSet;

public enum FilterOperator
{
    Equals,
    NotEquals,
    GreaterThan,
    GreaterThanOrEqual,
    LessThan,
    LessThanOrEqual,
    Like,
    NotLike,
    /// <summary>
    /// ILike and NotILike are the case-insensitive forms of Like and NotLike, as in PostgreSQL.
    /// </summary>
    ILike,
    NotILike,
    In,
    NotIn,

    /// <summary>
    /// Значение содержит все цифры фильтра.
    /// </summary>
    NumberContains,

    /// <summary>
    /// Инверсия NumberContains: значение не содержит цифр фильтра.
    /// </summary>
    NumberNotContains,

    /// <summary>Cast to text, then ILIKE / NOT ILIKE (the SQL builders' names).</summary>
    CasInsensLike,
    CasInsensNotLike,
    IsNull,
    IsNotNull,
    Equal = Equals,
    NotEqual = NotEquals
}
