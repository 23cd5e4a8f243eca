using WelveLia.Infrastructure.Ai.Models.Layout;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Epc.Normalization;

/// <summary>
/// Правило 6: Установка корректных типов маркеров для EPC соединений
/// </summary>
/// <remarks>
/// Определяет типы маркеров (стрелки) для каждого соединения EPC в зависимости
/// от типов соединяемых элементов:
///
/// - соединения с рисками и местоположениями - открытая стрелка
/// - обычные соединения - закрытая стрелка
/// </remarks>
public sealed class SetEpcConnectorMarkerTypesRule : IEpcNormalizationRule
{
    public string Name => "Установка корректных типов маркеров для EPC соединений";

    /// <summary>
    /// Edges with a dummy at either end keep whatever marker properties they already have.
    /// </summary>
    public void Apply(EpcNormalizationContext context, CancellationToken cancellationToken)
    {
        // Обрабатываем только реальные рёбра (не фиктивные)
        var edges = context.Graph.Edges.Where(e => !e.Source.IsDummy && !e.Target.IsDummy);

        foreach (var edge in edges)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var sourceKind = EpcNodeClassifier.Classify(edge.Source);
            var targetKind = EpcNodeClassifier.Classify(edge.Target);

            var (markerStart, markerEnd, strokeDasharray) = DetermineMarkerTypes(
                sourceKind,
                targetKind,
                edge.Source.BpmnElementType,
                edge.Target.BpmnElementType);

            // Existing values are overwritten, so running the rule again gives the same
            // properties. lineStyle is always "solid".
            edge.Properties["markerStart"] = markerStart;
            edge.Properties["markerEnd"] = markerEnd;
            edge.Properties["lineStyle"] = strokeDasharray; // Сохраняем тип линии в свойствах

            context.Log(
                $"Установлены маркеры для соединения {edge.Source.Label} → {edge.Target.Label}: " +
                $"start={markerStart}, end={markerEnd}, style={strokeDasharray}");
        }
    }

    /// <summary>
    /// Определить типы маркеров в зависимости от типов соединяемых элементов
    /// </summary>
    private static (string markerStart, string markerEnd, string strokeDasharray) DetermineMarkerTypes(
        EpcNodeKind sourceKind,
        EpcNodeKind targetKind,
        string sourceElementType,
        string targetElementType)
    {
        // Нормализуем типы элементов для проверки
        var sourceType = (sourceElementType ?? string.Empty).ToLowerInvariant();
        var targetType = (targetElementType ?? string.Empty).ToLowerInvariant();

        // Самый специфичный случай: Risk
        if (IsRisk(sourceType) || IsRisk(targetType))
        {
            // Connector: Risk - соединение с риском
            return ("line", "arrow", "solid");
        }

        // Второй случай: Location
        if (IsLocation(sourceType) || IsLocation(targetType))
        {
            // A location end gives the same open arrow as a risk end. Only edges with neither type
            // get "arrowclosed".
            return ("line", "arrow", "solid");
        }

        // Обычные соединения
        return ("line", "arrowclosed", "solid");
    }

    /// <summary>
    /// Проверить, является ли элемент риском
    /// </summary>
    private static bool IsRisk(string elementType)
    {
        return elementType == "risk".ToLowerInvariant();
    }

    /// <summary>
    /// Проверить, является ли элемент местоположением
    /// </summary>
    private static bool IsLocation(string elementType)
    {
        return elementType == "location".ToLowerInvariant();
    }
}
