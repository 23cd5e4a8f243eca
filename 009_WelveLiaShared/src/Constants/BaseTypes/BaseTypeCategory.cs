namespace WelveLia.Shared.Constants.BaseTypes;

/// <summary>
/// Категории типов
/// </summary> 
public enum BaseTypeCategory
{
    /// <summary>
    /// Базовые типы
    /// </summary>
    Simple,

    /// <summary>
    /// Дополнительные типы
    /// </summary>
    Additional
}
