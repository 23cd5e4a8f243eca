using System;
using System.Collections.Generic;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Enums;
using static WelveLia.Services.ProcessModeling.Map.Inheritance.InheritanceDtos;

namespace WelveLia.Services.ProcessModeling.Map.Inheritance;

/// <summary>
/// Запрос пакетного вычисления наследования.
/// </summary>
public sealed record InheritanceBatchRequest(
    Guid Key,
    Guid MapId,
    Guid BranchId,
    Guid NodeId,
    List<NodePropertyState> DirectProperties);

/// <summary>
/// Контекст вычисления наследования одного свойства.
/// </summary>
internal sealed record InheritanceInput
{
    /// <summary>Карта, из которой запрошено наследование.</summary>
    public required Guid MapId { get; init; }

    /// <summary>Ветка, из которой запрошено наследование.</summary>
    public required Guid BranchId { get; init; }

    /// <summary>Узел-потомок, запрашивающий наследование.</summary>
    public required MapNodeDto CurrentNode { get; init; }

    /// <summary>Id шаблона наследуемого свойства.</summary>
    public required int PropertyTemplateId { get; init; }

    /// <summary>
    /// Значение наследуемого свойства непосредственно у CurrentNode.
    /// </summary>
    public required NodePropertyState DirectProperty { get; init; }

    /// <summary>Все узлы карты (для поиска узла-источника по Id коннектора).</summary>
    public required IReadOnlyList<MapNodeDto> AllNodes { get; init; }

    /// <summary>Все коннекторы карты (sequenceFlow и ассоциативные).</summary>
    public required IReadOnlyList<MapConnectorDto> AllConnectors { get; init; }

    /// <summary>
    /// Состояния свойств всех узлов карты по Id узла.
    /// </summary>
    public required IReadOnlyDictionary<Guid, List<NodePropertyState>> NodeProperties { get; init; }
}
