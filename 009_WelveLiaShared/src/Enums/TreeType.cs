namespace WelveLia.Shared.Enums;

/// <summary>
/// Вид представления модели ошс
/// </summary>
public enum TreeType
{
    /// <summary>
    /// Аналитическое
    /// </summary>
    Analytic = 1,

    /// <summary>
    /// Продуктовое
    /// </summary>
    Product = 2,

    /// <summary>The working tree: the analytic one (property and registry code's name).</summary>
    Main = Analytic,

    /// <summary>The process tree: the analytic one (the registry's name).</summary>
    ProcessTree = Analytic,

    /// <summary>The org structure's default view: the analytic one (the properties API's name).</summary>
    StructuralTree = Analytic,

    /// <summary>A callout's own properties, outside both trees: no hot-layer read, no actualization.</summary>
    Callout = 3,

    /// <summary>The analytic tree (the registry controller's name).</summary>
    AnalyticTree = Analytic,

    /// <summary>The published BPMN view: maps are read at their latest published version.</summary>
    Bpmn = 4
}
