namespace WelveLia.Application.Enums.DataSet;

/// <summary>
/// Типы JOIN-операций в SQL.
/// </summary>
public enum JoinTypes
{
    /// <summary>
    /// LEFT JOIN.
    /// </summary>
    Left = 0,

    /// <summary>
    /// RIGHT JOIN.
    /// </summary>
    Right,

    /// <summary>
    /// INNER JOIN.
    /// </summary>
    Inner,

    /// <summary>
    /// FULL OUTER JOIN.
    /// </summary>
    Full
}
