namespace WelveLia.Application.DTOs;

/// <summary>
/// Итоговый результат кластеризации дерева процессов
/// </summary>
public class ClusteringResultDto
{
    public string JobId { get; set; } = string.Empty;
    /// <summary>
    /// These counts are set separately from RootNode; nothing here keeps them consistent with the
    /// tree.
    /// </summary>
    public int TotalClusters { get; set; }
    public int ProcessedMapsCount { get; set; }
    /// <summary>
    /// Starts as an empty node, so RootNode is not null after construction.
    /// </summary>
    public ClusterNodeDto RootNode { get; set; } = new();
}

/// <summary>
/// Узел в дереве кластеров (Корневая группа или Подкатегория)
/// </summary>
public class ClusterNodeDto
{
    /// <summary>
    /// Strings and lists default to empty, never null, on a newly built node.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    
    /// <summary>
    /// Уверенность ИИ в этом разделении (от 0.0 до 1.0)
    /// </summary>
    public float Confidence { get; set; }

    /// <summary>
    /// Идентификаторы карт, которые непосредственно состоят в этом кластере
    /// </summary>
    public List<string> ProcessMapIds { get; set; } = new();

    /// <summary>
    /// Дочерние подкластеры
    /// </summary>
    public List<ClusterNodeDto> Children { get; set; } = new();
}
