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
    NumberNotContains
}
