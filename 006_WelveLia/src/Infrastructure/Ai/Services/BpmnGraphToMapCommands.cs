using WelveLia.Application.Commands.Map;
using WelveLia.Application.Commands.Map.Connectors;
using WelveLia.Application.Commands.Map.Nodes;
using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Application.DTOs.AutoLayout;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Infrastructure.Ai.Models.Layout;
using WelveLia.Infrastructure.Ai.Services.Layout;
using WelveLia.Infrastructure.Ai.Services.Layout.Bpmn.Normalization;
using WelveLia.Mining.Models;
using WelveLia.Shared.Enums;

namespace WelveLia.Infrastructure.Ai.Services;

/// <summary>
/// Сборка команд наполнения карты из BPMN-графа. Типы и подписи элементов — по
/// <see cref="BpmnGraphTypeMapper"/>, координаты — от <see cref="BpmnGridLayoutEngine"/> после
/// нормализации, а при сбое движка — по простой сетке рангов (<see cref="ComputeRankGridLayout"/>).
/// </summary>
public static class BpmnGraphToMapCommands
{
    /// <summary>Отступ между рангами по горизонтали, px.</summary>
    private const double RankGapX = 200.0;

    /// <summary>Отступ между узлами одного ранга по вертикали, px.</summary>
    private const double LaneGapY = 120.0;

    /// <summary>
    /// Shared by every connector that is emitted without its own anchor, at both ends.
    /// </summary>
    private static readonly ConnectorAnchor DefaultAnchor = ConnectorAnchors.FromLegacyHandle("0");

    /// <summary>
    /// Width and height in px, for example a task is 120×80 and a start event 40×40. Build,
    /// ToLayoutRequest and ComputeGridLayout all read sizes from here, so the engine lays out the
    /// same sizes that the commands emit.
    /// </summary>
    private static (double W, double H) SizeOf(BpmnNodeType nodeType)
        => nodeType switch
        {
            BpmnNodeType.Task => (120, 80),
            BpmnNodeType.StartEvent or BpmnNodeType.EndEvent => (40, 40),
            _ => (50, 50)
        };

    /// <summary>
    /// Преобразует граф в команды добавления узлов и соединителей карты: размеры элементов,
    /// координаты раскладки и связи между узлами.
    /// </summary>
    public static IReadOnlyList<BaseMapCommand> Build(BpmnGraph graph)
    {
        ArgumentNullException.ThrowIfNull(graph);

        // One action id groups all node and connector commands of this call.
        var actionId = Guid.NewGuid();
        // Fresh map ids are made on every call, so the same graph built twice gives different node
        // ids. ToDictionary throws on a duplicate graph node id.
        var nodeIds = graph.Nodes.ToDictionary(node => node.Id, _ => Guid.NewGuid());

        // Координаты всех узлов считаются до построения команд
        var cache = ComputeLayout(graph);

        // The capacity is an upper bound, because flows with unknown ends are dropped below.
        var commands = new List<BaseMapCommand>(graph.Nodes.Count + graph.Flows.Count);

        foreach (var node in graph.Nodes)
        {
            // This throws NotSupportedException for any node type outside the five mapped ones,
            // even after the layout fallback.
            var mapNodeType = BpmnGraphTypeMapper.ToMapNodeType(node.Type);
            var (w, h) = SizeOf(node.Type);
            var (x, y) = cache[node.Id];

            commands.Add(new AddNodeMapCommand
            {
                ActionId = actionId,
                NodeId = nodeIds[node.Id],
                X = x,
                Y = y,
                Width = w,
                Height = h,
                Type = mapNodeType,
                // Подписаны только задачи; события и шлюзы — без подписи
                Label = BpmnGraphTypeMapper.IsActivity(node.Type) ? node.Label : string.Empty
            });
        }

        foreach (var flow in graph.Flows)
        {
            // A flow whose source or target is not a graph node is skipped silently rather than
            // failing the build.
            if (!nodeIds.TryGetValue(flow.Source, out var fromId) ||
                !nodeIds.TryGetValue(flow.Target, out var toId))
            {
                continue;
            }

            commands.Add(new AddConnectorMapCommand
            {
                ActionId = actionId,
                ConnectorId = Guid.NewGuid(),
                FromNodeId = fromId,
                ToNodeId = toId,
                Type = ConnectionType.Default,
                // Якорь по умолчанию для обоих концов связи
                SourceAnchor = DefaultAnchor,
                TargetAnchor = DefaultAnchor
            });
        }

        return commands;
    }

    /// <summary>
    /// Строит запрос авто-раскладки по графу: шаги с размерами элементов и связи между ними.
    /// </summary>
    public static ApplyLayoutRequest ToLayoutRequest(BpmnGraph graph, string name)
    {
        ArgumentNullException.ThrowIfNull(graph);

        // Steps keep the graph's own ids, and flows with unknown ends are passed through
        // unchanged, unlike in Build.
        return new ApplyLayoutRequest
        {
            Notation = "bpmn",
            Name = name,
            Steps = graph.Nodes.Select(node =>
            {
                var (w, h) = SizeOf(node.Type);
                return new ProcessStepDto
                {
                    Id = node.Id,
                    Name = node.Label,
                    Type = BpmnGraphTypeMapper.ToMapNodeType(node.Type),
                    Position = new ProcessStepPositionDto { Width = w, Height = h }
                };
            }).ToList(),
            Connections = graph.Flows.Select((flow, index) => new ProcessConnectionDto
            {
                Id = $"flow-{index}",
                FromStepId = flow.Source,
                ToStepId = flow.Target,
                Type = "normal"
            }).ToList()
        };
    }

    /// <summary>
    /// Преобразует уже размещённую карту (<see cref="MapDto"/>) в команды наполнения: узлы
    /// переносятся с их координатами и размерами, соединители — с типом, якорями и точками излома.
    /// </summary>
    public static IReadOnlyList<BaseMapCommand> FromLayoutedMap(MapDto map)
    {
        ArgumentNullException.ThrowIfNull(map);

        var actionId = Guid.NewGuid();
        var commands = new List<BaseMapCommand>(map.Nodes.Count + map.Connectors.Count);

        // The map's own node and connector ids are reused rather than new ones being made, and
        // connector ends are not checked against the nodes.
        foreach (var node in map.Nodes)
        {
            commands.Add(new AddNodeMapCommand
            {
                ActionId = actionId,
                NodeId = node.Id,
                X = node.Position.X,
                Y = node.Position.Y,
                Width = node.Width,
                Height = node.Height,
                Type = node.Type,
                Label = node.Data?.Label ?? string.Empty
            });
        }

        foreach (var connector in map.Connectors)
        {
            commands.Add(new AddConnectorMapCommand
            {
                ActionId = actionId,
                ConnectorId = connector.Id,
                FromNodeId = connector.Source,
                ToNodeId = connector.Target,
                Type = connector.Data?.ConnectionType ?? ConnectionType.Default,
                // Без якорей в карте — якорь по умолчанию
                SourceAnchor = connector.Data?.SourceAnchor ?? DefaultAnchor,
                TargetAnchor = connector.Data?.TargetAnchor ?? DefaultAnchor,
                // Точки излома переносятся, только если они заданы
                Waypoints = connector.Data?.Waypoints is { Count: > 0 } waypoints
                    ? waypoints.Select(point => new ConnectorWaypoint(point.X, point.Y, (byte)point.Index)).ToList()
                    : null
            });
        }

        return commands;
    }

    /// <summary>
    /// Координаты узлов: раскладка движка, дополненная сеткой рангов для непокрытых узлов;
    /// при сбое движка или пустом результате — только сетка рангов.
    /// </summary>
    private static Dictionary<string, (double X, double Y)> ComputeLayout(BpmnGraph graph)
    {
        Dictionary<string, (double X, double Y)> enginePositions;

        // Any exception from building, normalising or laying out, including an unmapped node type,
        // falls back to the rank grid.
        try
        {
            enginePositions = ComputeGridLayout(graph);
        }
        catch
        {
            // Движок не справился с графом — слоевой фолбэк
            return ComputeRankGridLayout(graph);
        }

        // Все узлы графа получили координаты движка — движковая раскладка штатная
        if (graph.Nodes.All(node => enginePositions.ContainsKey(node.Id)))
        {
            return enginePositions;
        }

        // Движок не покрыл ни одного узла — полный фолбэк; иначе недостающие узлы берутся из фолбэка
        if (enginePositions.Count == 0)
        {
            return ComputeRankGridLayout(graph);
        }

        var fallback = ComputeRankGridLayout(graph);
        foreach (var node in graph.Nodes)
        {
            // TryAdd keeps the engine's coordinates, so rank-grid positions only fill nodes the
            // engine left out.
            enginePositions.TryAdd(node.Id, fallback[node.Id]);
        }

        return enginePositions;
    }

    /// <summary>
    /// Строит <see cref="LayoutGraph"/> из графа, нормализует его и применяет
    /// <see cref="BpmnGridLayoutEngine"/>; возвращает координаты всех не-дамми узлов.
    /// </summary>
    private static Dictionary<string, (double X, double Y)> ComputeGridLayout(BpmnGraph graph)
    {
        var dto = new ProcessMapDto
        {
            Name = "BPMN-эталон",
            Notation = "bpmn",
            Steps = graph.Nodes.Select(node =>
            {
                var (w, h) = SizeOf(node.Type);
                return new ProcessStepDto
                {
                    Id = node.Id,
                    Name = node.Label,
                    Type = BpmnGraphTypeMapper.ToMapNodeType(node.Type),
                    Position = new ProcessStepPositionDto { Width = w, Height = h }
                };
            }).ToList(),
            Connections = graph.Flows.Select((flow, index) => new ProcessConnectionDto
            {
                Id = $"flow-{index}",
                FromStepId = flow.Source,
                ToStepId = flow.Target,
                Type = "normal"
            }).ToList()
        };

        var field = new BpmnGraphBuilder().BuildGraph(dto, new BpmnLayoutConfig());

        // Нормализация перед размещением узлов
        BpmnNormalizationPipeline.CreateDefault().Normalize(field, CancellationToken.None);
        new BpmnGridLayoutEngine().ApplyLayout(field);

        // Дамми-узлы в результат не попадают
        return field.Nodes
            .Where(node => !node.IsDummy)
            .ToDictionary(node => node.Id, node => (node.X, node.Y));
    }

    /// <summary>
    /// Простая раскладка по рангам: ранг — расстояние в обходе в ширину от узлов без входящих
    /// потоков (по горизонтали), порядок узлов внутри ранга — по вертикали.
    /// </summary>
    private static Dictionary<string, (double X, double Y)> ComputeRankGridLayout(BpmnGraph graph)
    {
        // Only flows with both ends among the nodes count toward edges and in-degree.
        var outgoing = graph.Nodes.ToDictionary(node => node.Id, _ => new List<string>());
        var inDegree = graph.Nodes.ToDictionary(node => node.Id, _ => 0);

        foreach (var flow in graph.Flows)
        {
            if (outgoing.ContainsKey(flow.Source) && inDegree.ContainsKey(flow.Target))
            {
                outgoing[flow.Source].Add(flow.Target);
                inDegree[flow.Target]++;
            }
        }

        var rankOf = new Dictionary<string, int>();
        var queue = new Queue<string>();

        var sources = graph.Nodes.Where(node => inDegree[node.Id] == 0).Select(node => node.Id).ToList();
        // When every node has an incoming flow, there are no sources, so the first node seeds the
        // walk.
        if (sources.Count == 0 && graph.Nodes.Count > 0)
        {
            // Граф без источников (кольцо без входа) — стартуем с первого узла
            sources.Add(graph.Nodes[0].Id);
        }

        foreach (var id in sources)
        {
            rankOf[id] = 0;
            queue.Enqueue(id);
        }

        // Breadth-first order gives each node its shortest distance from a source. With A→B→C and
        // A→C, C gets rank 1, not 2.
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();

            foreach (var target in outgoing[current])
            {
                if (!rankOf.ContainsKey(target))
                {
                    rankOf[target] = rankOf[current] + 1;
                    queue.Enqueue(target);
                }
            }
        }

        // Недостижимые узлы получают нулевой ранг
        foreach (var node in graph.Nodes)
        {
            // Nodes the walk never reaches, such as a loop with no path from a source, share rank
            // 0 with the sources.
            rankOf.TryAdd(node.Id, 0);
        }

        var rowOf = new Dictionary<int, int>();
        var gridPositions = new Dictionary<string, (double X, double Y)>();

        // Rows follow the order of graph.Nodes within each rank. The third node of rank 2 lands at
        // (400, 240).
        foreach (var node in graph.Nodes)
        {
            var rank = rankOf[node.Id];
            var row = rowOf.GetValueOrDefault(rank);
            rowOf[rank] = row + 1;
            gridPositions[node.Id] = (rank * RankGapX, row * LaneGapY);
        }

        return gridPositions;
    }
}
