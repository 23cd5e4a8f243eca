using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Application.Interfaces;
using WelveLia.Infrastructure.Ai.Models.Layout;
using WelveLia.Shared.Models;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Bpmn.Normalization;
/// <summary>
/// Старт/конец: последовательный старт в каждой группе, если нет старта;
/// последовательный конец, если нет конца.
/// Имена генерируются через сервис именования событий.
/// </summary>
public sealed class EnsureStartEndEventsRule : IBpmnNormalizationRule
{
    /// <summary>
    /// Optional. When it is null, or when a call to it fails, names are built from the node label
    /// instead.
    /// </summary>
    private readonly IBoundaryEventNamingService? _eventNamingService;

    public string Name => "Обеспечение стартовых/конечных событий (BPMN)";

    public EnsureStartEndEventsRule(IBoundaryEventNamingService? eventNamingService = null)
    {
        _eventNamingService = eventNamingService;
    }

    public void Apply(BpmnNormalizationContext context, CancellationToken cancellationToken)
    {
        // The rule interface is synchronous, so the async naming calls are waited on here.
        // GetAwaiter().GetResult() rethrows the original exception rather than an
        // AggregateException.
        ApplyAsync(context, cancellationToken).GetAwaiter().GetResult();
    }

    private async Task ApplyAsync(BpmnNormalizationContext context, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Группируем только "потоковые" узлы, которые должны быть связаны
        // Пропускаем компоненты: Pool, Lane, DataObject, Annotation, BoundaryEvent, elements без sequence flow
        var flowNodes = context.Graph.Nodes
            .Where(IsFlowNode)
            .ToList();

        if (flowNodes.Count == 0)
        {
            return;
        }

        // Группируем по GroupId (null = корневой уровень)
        var groupedByGroup = flowNodes.GroupBy(n => n.GroupId).ToList();

        // Each group gets its own start and end. Nodes with a null GroupId form one group of their
        // own, the top level.
        foreach (var group in groupedByGroup)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var nodes = group.ToList();

            // Проверяем, есть ли аналитические задачи/шлюзы (игнорируем граничные события, дата-объекты)
            var hasAnalyticalNodes = nodes.Any(n =>
                n.Type == NodeType.Task ||
                n.Type == NodeType.Gateway ||
                n.Type == NodeType.SubProcess);

            // A group made only of events gets no synthetic start or end.
            if (!hasAnalyticalNodes)
            {
                continue;
            }

            await EnsureEventsForGroupAsync(context, group.Key, nodes, cancellationToken);
        }
    }

    /// <summary>
    /// Проверяет, является ли узел "потоковым" (может содержать Sequence Flow).
    /// </summary>
    private static bool IsFlowNode(LayoutNode n)
    {
        // Пропускаем служебные узлы
        if (n.IsDummy || n.IsContainer || n.IsBorderAttached)
        {
            return false;
        }

        // Пропускаем компоненты, которые не могут участвовать в Sequence Flow
        if (n.Type == NodeType.Pool || n.Type == NodeType.Lane)
        {
            return false;
        }

        if (n.Type == NodeType.DataObject || n.Type == NodeType.Annotation)
        {
            return false;
        }

        // Пропускаем горизонтальные элементы (дорожки и т.п.)
        if (n.BpmnElementType.Contains("horizontal", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Добавляет недостающие стартовое и конечное события для одной группы узлов.
    /// </summary>
    private async Task EnsureEventsForGroupAsync(BpmnNormalizationContext context, string? groupId, List<LayoutNode> nodes, CancellationToken ct)
    {
        // Проверяем существующие старт и конец
        var hasExistingStart = nodes.Any(n => n.Type == NodeType.StartEvent);
        var hasExistingEnd = nodes.Any(n => n.Type == NodeType.EndEvent);

        // Если и старт и конец уже есть - пропускаем
        if (hasExistingStart && hasExistingEnd)
        {
            return;
        }

        // Добавляем Start Event, если его нет
        if (!hasExistingStart)
        {
            // Находим узлы без входящих связей внутри группы (ассоциации не учитываются)
            var entryNodes = nodes
                .Where(n => n.Type != NodeType.StartEvent &&
                            n.Type != NodeType.EndEvent &&
                            n.IncomingEdges.All(e =>
                                e.Type == EdgeType.Association || // Ассоциации не считаются входящими
                                !nodes.Contains(e.Source))) // Источник не в этой группе
                .ToList();

            // Если нет entry nodes (циклы), берем первый узел группы
            if (entryNodes.Count == 0 && nodes.Count > 0)
            {
                // No start event exists here and the group holds a task, gateway or subprocess, so
                // First always finds a node.
                entryNodes.Add(nodes.First(n => n.Type != NodeType.EndEvent));
            }

            if (entryNodes.Count > 0)
            {
                // The name comes only from the first entry node, but every entry node gets an edge
                // from this one start. For example, three entry nodes give one start with three
                // outgoing sequence flows.
                var firstNode = entryNodes[0];
                var startName = await GenerateStartNameAsync(firstNode, ct);

                var startNode = context.CreateSyntheticNode(
                    NodeType.StartEvent,
                    "start_event_none",
                    startName,
                    groupId);

                // Добавляем рёбра от Start к каждому entry узлу
                foreach (var entryNode in entryNodes)
                {
                    context.CreateEdge(startNode, entryNode, EdgeType.SequenceFlow);
                }

                context.Log($"Added synthetic start event '{startName}' for group {groupId ?? "top-level"}");
            }
        }

        // Добавляем End Event, если его нет
        if (!hasExistingEnd)
        {
            // Находим узлы без исходящих связей внутри группы (ассоциации не учитываются)
            var exitNodes = nodes
                .Where(n => n.Type != NodeType.StartEvent &&
                            n.Type != NodeType.EndEvent &&
                            n.OutgoingEdges.All(e =>
                                e.Type == EdgeType.Association || // Ассоциации не считаются исходящими
                                !nodes.Contains(e.Target))) // Цель не в этой группе
                .ToList();

            // Если нет exit nodes (циклы), берем последний узел группы
            if (exitNodes.Count == 0 && nodes.Count > 0)
            {
                // No end event exists here, so Last finds at least the task, gateway or subprocess
                // the group is known to hold.
                exitNodes.Add(nodes.Last(n => n.Type != NodeType.StartEvent));
            }

            if (exitNodes.Count > 0)
            {
                // The name comes only from the last exit node, but every exit node gets an edge to
                // this one end.
                var lastNode = exitNodes[^1];
                var endName = await GenerateEndNameAsync(lastNode, ct);

                var endNode = context.CreateSyntheticNode(
                    NodeType.EndEvent,
                    "end_event_none",
                    endName,
                    groupId);

                // Добавляем рёбра от каждого exit узла к End
                foreach (var exitNode in exitNodes)
                {
                    context.CreateEdge(exitNode, endNode, EdgeType.SequenceFlow);
                }

                context.Log($"Added synthetic end event '{endName}' for group {groupId ?? "top-level"}");
            }
        }
    }

    /// <summary>
    /// Генерирует имя для Start Event через сервис именования.
    /// </summary>
    private async Task<string> GenerateStartNameAsync(LayoutNode firstNode, CancellationToken ct)
    {
        if (_eventNamingService != null)
        {
            // Any failure of the naming service falls back to the label-based name below, so a
            // naming error never aborts the rule.
            try
            {
                return await _eventNamingService.GenerateStartEventNameAsync(firstNode, ct);
            }
            catch
            {
                // Fallback при ошибке
            }
        }

        // For example, the label "Оплата" gives "Начало: Оплата". A null or blank label gives
        // "Начало процесса".
        return !string.IsNullOrWhiteSpace(firstNode.Label)
            ? $"Начало: {firstNode.Label}"
            : "Начало процесса";
    }

    /// <summary>
    /// Генерирует имя для End Event через сервис именования.
    /// </summary>
    private async Task<string> GenerateEndNameAsync(LayoutNode lastNode, CancellationToken ct)
    {
        if (_eventNamingService != null)
        {
            try
            {
                return await _eventNamingService.GenerateEndEventNameAsync(lastNode, ct);
            }
            catch
            {
                // Fallback при ошибке
            }
        }

        return !string.IsNullOrWhiteSpace(lastNode.Label)
            ? $"Завершено: {lastNode.Label}"
            : "Процесс завершён";
    }
}
