namespace WelveLia.TaskMining.Read.Dtos;

/// <summary>
/// Size and UniqueSize are separate ints; this record enforces no relation between them.
/// </summary>
public record ClusterListItemDto(
    int LocalId,
    string Name,
    int Size,
    int UniqueSize,
    IReadOnlyList<string> SampleEventTexts,
    bool IsMute);

public record ClusterEventTextItemDto(string Text, int Count);

/// <summary>
/// Краткое представление кластера для блока «Использование в процессах».
/// </summary>
public record ClusterUsageDto(
    int LocalId,
    string Name,
    int Support,
    int AutomationPotential);
