namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Валидация дерева на корректность связей (циклы, висячие сущности на некорректной глубине)
/// </summary>
/// <param name="AnalyticIssues">Список проблем в аналитической иерархии</param>
/// <param name="ProductIssues">Список проблем в продуктовой иерархии</param>
public record TreeValidationResult(List<string> AnalyticIssues, List<string> ProductIssues)
{
    /// <summary>
    /// Список проблем в аналитической иерархии
    /// </summary>
    public List<string> AnalyticIssues { get; init; } = AnalyticIssues;

    /// <summary>
    /// Список проблем в продуктовой иерархии
    /// </summary>
    public List<string> ProductIssues { get; init; } = ProductIssues;

    /// <summary>
    /// Есть ли проблемы в дереве
    /// </summary>
    public bool HasIssues => AnalyticIssues.Count > 0 || ProductIssues.Count > 0;
}
