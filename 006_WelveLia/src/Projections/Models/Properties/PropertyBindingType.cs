namespace WelveLia.Projections.Models.Properties;

/// <summary>
/// Тип привязки свойства к элементу модели.
/// </summary>
public enum PropertyBindingType
{
    /// <summary>
    /// Starts at 1, so the zero default matches no binding type.
    /// </summary>
    Static = 1,
    Dynamic = 2,
    Cascade = 3
}
