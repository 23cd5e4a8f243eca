using WelveLia.Shared.Enums;

namespace WelveLia.Application.Interfaces.ProcessModeling.Tree;

/// <summary>
/// Отправляет в UI уведомления об изменениях в деривативных деревьях процессов.
/// Клиент подключается к группе "tree-{treeType}-{branchId}" и получает PascalCase-события:
/// MapAdded / MapRemoved / MapMoved / MapRenamed / StatusChanged / MapLevelChanged.
/// Все методы — no-op, если у карты нет опубликованной версии для указанного дерева.
/// </summary>
public interface ITreeChangeNotificationService
{
    /// <summary>Карта (и её поддерево) появилась в указанном дереве.</summary>
    Task NotifyMapAddedAsync(Guid mapId, Guid? parentMapId, TreeType treeType, CancellationToken ct = default);

    /// <summary>Карта удалена из дерева.</summary>
    Task NotifyMapRemovedAsync(Guid mapId, Guid? parentMapId, TreeType treeType, CancellationToken ct = default);

    /// <summary>Карта перемещена из одной ветки дерева в другую.</summary>
    Task NotifyMapMovedAsync(Guid mapId, Guid? oldParentMapId, Guid? newParentMapId, TreeType treeType, CancellationToken ct = default);

    /// <summary>Переименована (или изменён Identifier) карта во всех деревьях, в которых она присутствует.</summary>
    Task NotifyMapRenamedAsync(Guid mapId, string newTitle, string? newIdentifier, CancellationToken ct = default);

    /// <summary>Изменился ApprovalStatus карты во всех её деревьях.</summary>
    Task NotifyStatusChangedAsync(Guid mapId, ApprovalState newStatus, CancellationToken ct = default);

    /// <summary>Карта вместе с поддеревом оказалась на уровень вверх или вниз.</summary>
    Task NotifyMapLevelChangedAsync(Guid mapId, byte oldLevel, byte newLevel, CancellationToken ct = default);
}
