namespace WelveLia.Domain.ProcessModeling.Enums;

/// <summary>
/// State of a resolved value for an ObjectInstancePropertyValue cell.
/// </summary>
public enum ObjectInstanceValueState
{
    /// <summary>
    /// Row found and column value non-null.
    /// Value payload is in the column selected by the property's BaseType.
    /// </summary>
    Resolved = 1,
    /// <summary>
    /// Row found but column value SQL NULL.
    /// </summary>
    Empty = 2,
    /// <summary>
    /// Row not found in the dataset by the anchor's primary key.
    /// </summary>
    RowMissing = 3,
    /// <summary>
    /// Row found but column missing from data response.
    /// </summary>
    ColumnMissing = 4
}
