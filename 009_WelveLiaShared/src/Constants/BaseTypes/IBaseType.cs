namespace WelveLia.Shared.Constants.BaseTypes;

/// <summary>
/// Name, EditorType, DataType and Format are plain strings; BaseTypeConstants holds a matching set
/// of constants for each.
/// </summary>
public interface IBaseType
{
    /// <summary>
    /// Название типа
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Тип редактирования
    /// </summary>
    /// <example>text</example>
    public string EditorType { get; }

    /// <summary>
    /// Тип данных
    /// </summary>
    /// <example>string</example>
    public string DataType { get; }

    /// <summary>
    /// Формат
    /// </summary>
    public string Format { get; }

    /// <summary>
    /// Категория типа
    /// </summary>
    /// <example>Категория типа &lt;see cref="BaseTypeCategory"/></example>
    public BaseTypeCategory Category { get; }
}
