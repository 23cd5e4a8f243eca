using System.ComponentModel.DataAnnotations;

namespace WelveLia.Application.DTOs.AiWizard;

/// <summary>
/// Запрос на создание пространства из результатов кластеризации БЗ
/// </summary>
public sealed record CreateSpaceFromClusteringRequestDto
{
    /// <summary>
    /// Идентификатор задачи кластеризации БЗ
    /// </summary>
    [Required]
    public required string ClusteringJobId { get; init; }

    /// <summary>
    /// Название создаваемого пространства/иерархии
    /// </summary>
    [StringLength(255)]
    public string? SpaceName { get; init; }

    /// <summary>
    /// Родительская иерархия для подключения (опционально)
    /// </summary>
    public Guid? ParentHierarchyId { get; init; }

    /// <summary>
    /// Создать иерархию в статусе черновика (не сохранять в БД)
    /// </summary>
    public bool CreateAsDraft { get; init; } = true;

    /// <summary>
    /// Нотация карт (по умолчанию BPMN)
    /// </summary>
    public string DefaultNotation { get; init; } = "BPMN";
}

/// <summary>
/// Ответ на создание пространства из результатов кластеризации
/// </summary>
public sealed record CreateSpaceFromClusteringResponseDto
{
    /// <summary>
    /// Признак успешного создания
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Сообщение для пользователя
    /// </summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Идентификатор корневой карты созданной иерархии
    /// </summary>
    public Guid? RootMapId { get; init; }

    /// <summary>
    /// Идентификатор корневого узла созданной иерархии
    /// </summary>
    public Guid? RootBranchId { get; init; }

    /// <summary>
    /// Количество созданных карт
    /// </summary>
    public int CreatedMapsCount { get; init; }

    /// <summary>
    /// Детали созданных карт
    /// </summary>
    public List<CreatedMapInfoDto> CreatedMaps { get; init; } = new();

    /// <summary>
    /// Aliases RootMapId so callers using the old name read the same value. The empty init accepts
    /// an assignment but discards it, so only RootMapId can set the value.
    /// </summary>
    [Obsolete("Используйте RootMapId вместо RootNodeId")]
    public Guid? RootNodeId { get => RootMapId; init { } }

    /// <summary>
    /// Same alias as RootNodeId: reading returns RootMapId, and an initializer for this name is
    /// ignored, so setting only this one leaves both null.
    /// </summary>
    [Obsolete("Используйте RootMapId вместо RootHierarchyId")]
    public Guid? RootHierarchyId { get => RootMapId; init { } }

    /// <summary>
    /// Mirrors CreatedMapsCount. The empty init drops any assigned value, so a response built with
    /// only this name reports zero maps.
    /// </summary>
    [Obsolete("Используйте CreatedMapsCount вместо CreatedNodesCount")]
    public int CreatedNodesCount { get => CreatedMapsCount; init { } }

    /// <summary>
    /// Mirrors CreatedMapsCount like CreatedNodesCount. A serializer writes it alongside the new
    /// name, and when reading, the incoming value is discarded.
    /// </summary>
    [Obsolete("Используйте CreatedMapsCount вместо CreatedHierarchiesCount")]
    public int CreatedHierarchiesCount { get => CreatedMapsCount; init { } }
}

/// <summary>
/// Информация о созданной карте
/// </summary>
public sealed record CreatedMapInfoDto
{
    /// <summary>
    /// Идентификатор карты
    /// </summary>
    public Guid MapId { get; init; }

    /// <summary>
    /// Идентификатор узла
    /// </summary>
    public Guid BranchId { get; init; }

    /// <summary>
    /// Название карты
    /// </summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>
    /// Уровень в иерархии (0 - корень)
    /// </summary>
    public byte Level { get; init; }

    /// <summary>
    /// Родительская карта (null для корня)
    /// </summary>
    public Guid? ParentMapId { get; init; }

    /// <summary>
    /// Количество узлов в карте
    /// </summary>
    public int NodesCount { get; init; }

    /// <summary>
    /// Количество соединений в карте
    /// </summary>
    public int ConnectorsCount { get; init; }
}
