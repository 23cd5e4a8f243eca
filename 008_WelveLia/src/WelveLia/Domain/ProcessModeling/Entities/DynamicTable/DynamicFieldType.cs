namespace WelveLia.Domain.ProcessModeling.Entities.DynamicTable;

/// <summary>
/// Simple is 0, so a field with no type set counts as Simple.
/// </summary>
public enum DynamicFieldType
{
    /// <summary>
    /// Direct field, displayed in dynamic table by default.
    /// </summary>
    Simple,

    /// <summary>
    /// Related field is displayed in dynamic table only if there is link field for the field.
    /// </summary>
    Related,
}
