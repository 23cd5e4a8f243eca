namespace WelveLia.Shared.Constants;

/// <summary>
/// Тип размещения узла.
/// </summary>
public enum NodePlacement
{
    /// <summary>
    /// Внутри элемента.
    /// </summary>
    Inside = 0,

    /// <summary>
    /// На границе.
    /// </summary>
    OnBoundary = 1
}
