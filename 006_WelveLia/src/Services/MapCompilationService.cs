/*
 * Builds a CompiledMap, which is a root node holding child nodes and connectors, from a recorded
 * project in one of three ways. GenerateDirectMap lays out each log as its own row of task nodes,
 * chained from a start node to an end node. GenerateAlgorithmicMap merges repeated actions across
 * logs, drops duplicate connectors, puts an XOR gateway after each node that has several outgoing
 * connectors, and shifts the branches to the right. CompileBpmnDiagram takes a ProcessGraph of
 * named nodes and edges, adds in and out gateways, and hands off to LayoutBpmnDiagram, which runs
 * SortEdges, a Graph, GetAllPaths grid placement, CalculateNewPositions, RehandleEdgesGraph and
 * ResizeDiagramLength in that order. TempExistNode and TempExistConnector hold the mutable working
 * state until it is turned into CompiledMapConnector items, and ApplyHeatmap styles the children
 * and can shade them by log coverage.
 */
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Entities.ProcessGraph;
using WelveLia.Shared.Constants;
using WelveLia.ViewModels.TaskRecorder;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelveLia.Services
{
    /// <summary>
    /// Представляет управляющий класс для сборки карты процесса
    /// </summary>
    public class MapCompilationService
    {
        /// <summary>
        /// Adjacency-list graph used only by LayoutBpmnDiagram to walk paths from the start node to
        /// the end node. Keys are TempExistNode instances, and that class does not override
        /// equality, so nodes are matched by reference.
        /// </summary>
        private class Graph
        {
            /// <summary>
            /// Out-neighbours of each node, in the order the edges were added. LayoutBpmnDiagram
            /// adds edges in SortEdges order, so each list is ordered by descending edge span, and
            /// GetAllPaths places children on the grid in that order.
            /// </summary>
            public Dictionary<TempExistNode, List<TempExistNode>> AdjacentList { get; set; }

            /// <summary>
            /// Only stored here; nothing in the graph reads it.
            /// </summary>
            public int NodeAmount { get; set; }

            public Graph(int nodesAmount)
            {
                AdjacentList = [];
                NodeAmount = nodesAmount;
            }

            /// <summary>
            /// Dictionary.Add throws on a node that is already present, so each node must be added
            /// exactly once, and before any edge that starts from it.
            /// </summary>
            public void AddNode(TempExistNode node)
            {
                AdjacentList.Add(node, []);
            }

            /// <summary>
            /// The source must already have been added with AddNode, or the indexer throws
            /// KeyNotFoundException. Duplicate edges are kept as repeated entries.
            /// </summary>
            public void AddEdge(TempExistNode source, TempExistNode target)
            {
                var adjacentNodes = AdjacentList[source];

                if (adjacentNodes == null)
                    adjacentNodes = [];

                adjacentNodes.Add(target);
                AdjacentList[source] = adjacentNodes;
            }

            /// <summary>
            /// Reads through the indexer, so asking for a node that was never added throws rather
            /// than returning an empty list.
            /// </summary>
            public List<TempExistNode> GetAdjacentNodes(TempExistNode node)
            {
                var adjacentNodes = AdjacentList[node];

                return adjacentNodes ?? [];
            }
        }

        /// <summary>
        /// Pairs a compiled node with the id of the recorded action it came from.
        /// GenerateAlgorithmicMap uses SourceActionId to reuse one node for every occurrence of the
        /// same action. Start, end, gateway and CompileBpmnDiagram task nodes get a fresh Guid
        /// instead, so they never match an action.
        /// </summary>
        private class TempExistNode
        {
            /// <summary>
            /// For action-based task nodes this is Action.Id and is the merge key. Otherwise it is
            /// a fresh Guid.
            /// </summary>
            public Guid SourceActionId { get; set; }

            public CompiledMapNode CreatedNode { get; set; }
        }

        /// <summary>
        /// Mutable working edge. Gateway insertion rewires its ends after it is created, so
        /// From/FromId and To/ToId must be changed together: most lookups compare the Id fields,
        /// but CompileBpmnDiagram also finds edges through From.Id.
        /// </summary>
        private class TempExistConnector
        {
            /// <summary>
            /// A fresh Guid per connector. It is copied into CompiledMapConnector.Id when
            /// connectors are emitted.
            /// </summary>
            public Guid Id { get; set; } = Guid.NewGuid();

            public CompiledMapNode From { get; set; }

            public CompiledMapNode To { get; set; }

            /// <summary>
            /// Compared directly when checking for duplicate edges and when counting outgoing
            /// edges, so it has to follow every rewiring of From.
            /// </summary>
            public Guid FromId { get; set; }

            public Guid ToId { get; set; }

            /// <summary>
            /// Bend points. Only GenerateAlgorithmicMap fills them, for end connectors with a large
            /// vertical gap. The list object itself is handed to the emitted CompiledMapConnector.
            /// </summary>
            public List<CompiledMapConnectorWaypoint> Waypoints { get; set; } = [];
        }

        /// <summary>
        /// Генерация карты процесса напрямую с фиксацией всех логов
        /// </summary>
        public static CompiledMap GenerateDirectMap(TaskRecorderProject project, NotationElementIds notationElementIds, BpmnDiagramNodeTemplates bpmnDiagramNodeTemplates)
        {
            // Placement cursor. Each new task is placed to the right of the position held here,
            // and after each log X goes back to 20 while Y moves down one row.
            double defaultX = 20;
            double defaultY = 0;

            // Root of the diagram. Template id 2 and a 60×40 size are fixed here, unlike the
            // algorithmic and graph maps, which set no template on the root.
            CompiledMap rootNode = new()
            {
                NotationElementId = notationElementIds.SuperProcessElementId,
                Text = project.Name,
                NodeTemplateId = 2,
                Width = 60,
                Height = 40
            };

            var startShape = DefaultShapeSettings.GetSize(
                notation: "bpmn",
                element: "start_event_none",
                factor: 1);

            // The start node has a fixed position. Only task nodes and the end node are placed
            // through GenerateCoordinate.
            CompiledMapNode startNode = new()
            {
                Text = "Вход",
                Type = "start_event_none",
                NotationElementId = notationElementIds.StartElementId,
                X = 30,
                Y = 5,
                Width = startShape.Width,
                Height = startShape.Height,
                NodeTemplateId = bpmnDiagramNodeTemplates.StartNodeTemplate?.Id
            };

            var endShape = DefaultShapeSettings.GetSize(
                notation: "bpmn",
                element: "end_event_none",
                factor: 1);

            // The end node gets no X or Y here. It is placed inside the loop after each log and
            // then placed for good after all logs.
            CompiledMapNode endNode = new()
            {
                Text = "Выход",
                Type = "end_event_none",
                NotationElementId = notationElementIds.EndElementId,
                Width = endShape.Width,
                Height = endShape.Height,
                NodeTemplateId = bpmnDiagramNodeTemplates.EndNodeTemplate?.Id
            };

            rootNode.Children.Add(startNode);
            rootNode.Children.Add(endNode);

            var taskShape = DefaultShapeSettings.GetSize(
                notation: "bpmn",
                element: "task",
                factor: 1);

            // Logs with the most task nodes that have an action are handled first, so the longest
            // log takes the top row (Y = 0).
            foreach (var log in project.Logs.OrderByDescending(x => x.Nodes.Count(c => c.NodeType == LogNodeType.Task && c.Action != null)))
            {
                CompiledMapNode prev = null;

                // Every qualifying log node becomes its own diagram node. Nothing is merged, so an
                // action seen in three logs appears three times.
                foreach (var logNode in log.Nodes.Where(x => x.NodeType == LogNodeType.Task && x.Action != null))
                {
                    var node = new CompiledMapNode()
                    {
                        Type = "task",
                        Text = logNode.Action.Name,
                        Width = taskShape.Width,
                        Height = taskShape.Height,
                        NotationElementId = notationElementIds.TaskElementId
                    };

                    // Example with a task 100 wide: the first task of the first log goes to X = 20
                    // + 100 + 60 = 180, Y = 0, and the next one to 340, because the cursor moves
                    // to each placed node.
                    GenerateCoordinate(node, defaultX, defaultY);

                    defaultX = node.X;
                    defaultY = node.Y;

                    rootNode.Children.Add(node);

                    // The first task of a log hangs off the shared start node; each later task
                    // hangs off the previous one. Connector point indices 4 and 7 are used for
                    // every connector in this map.
                    if (prev != null)
                    {
                        rootNode.Connectors.Add(new CompiledMapConnector
                        {
                            BeginNodeId = prev.Id,
                            BeginNodePointIndex = 4,
                            EndNodeId = node.Id,
                            EndNodePointIndex = 7
                        });
                    }
                    else
                    {
                        rootNode.Connectors.Add(new CompiledMapConnector
                        {
                            BeginNodeId = startNode.Id,
                            BeginNodePointIndex = 4,
                            EndNodeId = node.Id,
                            EndNodePointIndex = 7
                        });
                    }

                    prev = node;
                }

                // Provisional position only. It is overwritten after the loop, but its X still
                // counts toward maxX below.
                GenerateCoordinate(endNode, defaultX + 120, 5);

                // A log with no qualifying task nodes adds no connectors at all, so it does not
                // even link the start node to the end node.
                if (prev != null)
                {
                    rootNode.Connectors.Add(new CompiledMapConnector
                    {
                        BeginNodeId = prev.Id,
                        BeginNodePointIndex = 4,
                        EndNodeId = endNode.Id,
                        EndNodePointIndex = 7
                    });
                }

                // Each log gets a row 130 lower than the previous one, so log k (counting from 0)
                // sits at Y = 130·k.
                defaultX = 20;
                defaultY += 130;
            }

            // Both maxima are taken over every child, including the start node and the end node at
            // its last provisional position.
            double maxX = rootNode.Children.Max(x => x.X);
            double maxY = rootNode.Children.Max(x => x.Y);

            // Final end position: X = maxX + 35 + endWidth + 60 and Y = maxY + 5, so the end node
            // sits past the right-most node and level with the lowest row.
            GenerateCoordinate(endNode, maxX + 35, maxY + 5);

            // Для отображения тепловой карты
            ApplyHeatmap(rootNode, [], false);

            return rootNode;
        }

        /// <summary>
        /// Генерация карты процесса алгоритмизированной фиксацией логов
        /// </summary>
        /// <param name="project">Полный проект записи</param>
        /// <returns>Генератор карты процесса</returns>
        public static CompiledMap GenerateAlgorithmicMap(TaskRecorderProject project, TaskRecorderProjectExportParametersModel parametersModel, NotationElementIds notationElementIds, List<TaskRecorderProjectActionViewModel> nodesStats = null)
        {
            // Same row cursor as in the direct map, but rows here are only 50 apart, and the
            // cursor moves only when a new node is created. A reused node leaves it where it is.
            double defaultX = 20;
            double defaultY = 0;

            // Working lists. Nodes are matched by SourceActionId and connectors by the FromId/ToId
            // pair, and both lists are later read to find branching nodes and to emit connectors.
            List<TempExistNode> existNodesList = [];
            List<TempExistConnector> existConnectorsList = [];

            CompiledMap rootNode = new()
            {
                Text = project.Name,
                ProjectId = project.Id,
                NotationElementId = notationElementIds.SuperProcessElementId,
                Width = 60,
                Height = 40
            };

            var startShape = DefaultShapeSettings.GetSize(
                notation: "bpmn",
                element: "start_event_none",
                factor: 1);

            // A fresh SourceActionId, so the start node can never be taken as an existing action
            // node.
            TempExistNode startNode = new()
            {
                CreatedNode = new CompiledMapNode
                {
                    Text = "Вход",
                    Type = "start_event_none",
                    NotationElementId = notationElementIds.StartElementId,
                    X = 10,
                    Y = 30,
                    Width = startShape.Width,
                    Height = startShape.Height,
                },
                SourceActionId = Guid.NewGuid()
            };

            var endShape = DefaultShapeSettings.GetSize(
                notation: "bpmn",
                element: "end_event_none",
                factor: 1);

            TempExistNode endNode = new()
            {
                CreatedNode = new CompiledMapNode
                {
                    Text = "Выход",
                    Type = "end_event_none",
                    NotationElementId = notationElementIds.EndElementId,
                    Width = endShape.Width,
                    Height = endShape.Height,
                },
                SourceActionId = Guid.NewGuid()
            };

            existNodesList.Add(startNode);
            existNodesList.Add(endNode);

            rootNode.Children.Add(startNode.CreatedNode);
            rootNode.Children.Add(endNode.CreatedNode);

            var taskShape = DefaultShapeSettings.GetSize(
                notation: "bpmn",
                element: "task",
                factor: 1);

            // Longest logs first, as in the direct map. Their actions create nodes first and so
            // fix the rows those shared nodes stay in.
            foreach (var log in project.Logs.OrderByDescending(x => x.Nodes.Count(c => c.NodeType == LogNodeType.Task && c.Action != null)))
            {
                TempExistNode prev = null;

                // True only until the first node of the current log is handled. Because prev is
                // null only at that same point, the else branch links the start node to each log's
                // first node.
                var isStartNodeCreated = true;

                var filteredLogNodes = log.Nodes.Where(x => x.NodeType == Domain.Common.Enums.LogNodeType.Task && x.Action != null);

                // Filtering happens only when both a threshold and stats are supplied. A node
                // survives only if some stats entry has its ActionId and a LogCoverage strictly
                // above the threshold; nodes without stats are dropped.
                if (parametersModel.AlgorithmicThreshold is not null && nodesStats is not null)
                {
                    filteredLogNodes = filteredLogNodes.Where(x => nodesStats.Any(c => c.Id == x.ActionId && c.LogCoverage > parametersModel.AlgorithmicThreshold));
                }

                foreach (var taskRecordProjectLogNode in filteredLogNodes)
                {
                    TempExistNode node;
                    // чекать наличие созданной ноды в массиве TempExistNode
                    if (existNodesList.All(x => x.SourceActionId != taskRecordProjectLogNode.Action.Id))
                    {
                        // First occurrence of this action in any log, so a node is created and
                        // registered. Later occurrences reuse it in the branch below.
                        node = new()
                        {
                            CreatedNode = new CompiledMapNode
                            {
                                Type = "task",
                                Text = taskRecordProjectLogNode.Action.Name,
                                Width = taskShape.Width,
                                Height = taskShape.Height,
                                NotationElementId = notationElementIds.TaskElementId
                            },
                            SourceActionId = taskRecordProjectLogNode.Action.Id
                        };

                        // Placed right of the previous new node of this log. Example: task width
                        // 100 on the second log gives X = 20 + 100 + 60 = 180 and Y = 50.
                        GenerateCoordinate(node.CreatedNode, defaultX, defaultY);

                        defaultX = node.CreatedNode.X;
                        defaultY = node.CreatedNode.Y;

                        rootNode.Children.Add(node.CreatedNode);

                        existNodesList.Add(node);
                    }
                    else
                    {
                        // Reused node. It keeps its first position and does not move the cursor.
                        node = existNodesList.First(x => x.SourceActionId == taskRecordProjectLogNode.Action.Id);
                    }

                    if (prev != null)
                    {
                        // Only one connector per ordered pair of node ids is kept, so a transition
                        // repeated across logs becomes a single edge.
                        if (!existConnectorsList.Any(x => x.FromId == prev.CreatedNode.Id && x.ToId == node.CreatedNode.Id))
                        {
                            existConnectorsList.Add(new TempExistConnector()
                            {
                                From = prev.CreatedNode,
                                To = node.CreatedNode,
                                FromId = prev.CreatedNode.Id,
                                ToId = node.CreatedNode.Id
                            });
                        }
                    }
                    else if (isStartNodeCreated)
                    {
                        // Same duplicate check for start→first links, so logs that begin with the
                        // same action share one connector.
                        if (!existConnectorsList.Any(x => x.FromId == startNode.CreatedNode.Id && x.ToId == node.CreatedNode.Id))
                        {
                            existConnectorsList.Add(new TempExistConnector()
                            {
                                From = startNode.CreatedNode,
                                To = node.CreatedNode,
                                FromId = startNode.CreatedNode.Id,
                                ToId = node.CreatedNode.Id
                            });
                        }
                    }

                    isStartNodeCreated = false;
                    prev = node;
                }

                // prev is null only when the filtered log was empty. Otherwise the last node is
                // linked to the end node, again without duplicates.
                if (prev != null)
                {
                    if (!existConnectorsList.Any(x => x.FromId == prev.CreatedNode.Id && x.ToId == endNode.CreatedNode.Id))
                    {
                        var newConnector = new TempExistConnector
                        {
                            From = prev.CreatedNode,
                            To = endNode.CreatedNode,
                            FromId = prev.CreatedNode.Id,
                            ToId = endNode.CreatedNode.Id
                        };
                        existConnectorsList.Add(newConnector);

                        // Only a gap of more than 10 in Y gets a route: a run along the source row
                        // to 10 left of the end node, down or up to the end node's Y, then into
                        // it. The end node is not placed yet (it stands at 0, 0), so the route's
                        // points at it are moved to it once it is placed, at the end.
                        if (Math.Abs(prev.CreatedNode.Y - endNode.CreatedNode.Y) > 10)
                        {
                            newConnector.Waypoints.Add(new CompiledMapConnectorWaypoint { X = (int)prev.CreatedNode.X, Y = (int)prev.CreatedNode.Y, Index = 0 });
                            newConnector.Waypoints.Add(new CompiledMapConnectorWaypoint { X = (int)(endNode.CreatedNode.X - 10), Y = (int)prev.CreatedNode.Y, Index = 1 });
                            newConnector.Waypoints.Add(new CompiledMapConnectorWaypoint { X = (int)(endNode.CreatedNode.X - 10), Y = (int)endNode.CreatedNode.Y, Index = 2 });
                            newConnector.Waypoints.Add(new CompiledMapConnectorWaypoint { X = (int)endNode.CreatedNode.X, Y = (int)endNode.CreatedNode.Y, Index = 3 });
                        }
                    }
                }

                // The next log's row is 50 lower, even when this log created no new nodes.
                defaultX = 20;
                defaultY += 50;
            }

            // Определение узлов разветвлений
            var conditionalBlockNodes = existNodesList.Where(x => existConnectorsList.Count(c => c.FromId == x.CreatedNode.Id) > 1).ToList();

            // Создание узлов и ребер разветвлений
            var gatewayShape = DefaultShapeSettings.GetSize(
                notation: "bpmn",
                element: "gateway_xor",
                factor: 1);

            // Branching nodes are those with more than one outgoing connector after all logs are
            // merged. Each gets a gateway placed at X = block.X + 10 + gatewayWidth + 60. The
            // first gateway goes 5 above the block's Y and the others level with it.
            foreach (var (conditionalBlock, index) in conditionalBlockNodes.Select((item, index) => (item, index)))
            {
                // создание узла разветвления
                TempExistNode gateway = new()
                {
                    CreatedNode = new CompiledMapNode
                    {
                        Type = "gateway_xor",
                        NotationElementId = notationElementIds.IfElementId,
                        Width = gatewayShape.Width,
                        Height = gatewayShape.Height
                    },
                    SourceActionId = Guid.NewGuid(),
                };

                //определение координат узла разветвления
                GenerateCoordinate(gateway.CreatedNode, conditionalBlock.CreatedNode.X + 10,
                    index == 0 ? conditionalBlock.CreatedNode.Y - 5 : conditionalBlock.CreatedNode.Y);

                rootNode.Children.Add(gateway.CreatedNode);

                // Taken before the loop changes FromId, so it holds exactly the block's original
                // outgoing connectors.
                var outNodeConnectors = existConnectorsList.Where(x => x.FromId == conditionalBlock.CreatedNode.Id).ToList();

                // Ends up holding the block's own id, since every connector in outNodeConnectors
                // starts there. It is needed after the loop because the connectors have been
                // repointed to the gateway by then.
                Guid fromNode = Guid.Empty;
                foreach (var existTempConnector in outNodeConnectors)
                {
                    // переопределение исходного узла для ребра разветвления
                    fromNode = existTempConnector.FromId;
                    // The branch now leaves from the gateway instead of the block. The
                    // block→gateway connector is added after this loop.
                    existTempConnector.FromId = gateway.CreatedNode.Id;
                    existTempConnector.From = gateway.CreatedNode;

                    // переопределение координат для узла, к которому направлено ребро разветвления
                    var recalculatedPositionNode = existNodesList.FirstOrDefault(x => x.CreatedNode.Id == existTempConnector.ToId);
                    // Walks forward from the branch target and shifts each node on the way to the
                    // right of its predecessor, so the branch is laid out after the gateway.
                    if (recalculatedPositionNode != null)
                    {
                        var recalculatedPreviousNode = gateway.CreatedNode;
                        // Holds the (from, to) pairs already followed, so the walk takes a
                        // different unvisited outgoing connector when it comes back to the same
                        // node.
                        var visitedWays = new List<dynamic>();
                        Guid? targetDestinationNode;

                        do
                        {
                            // Each node on the branch is moved to predecessor.X + its width + 60
                            // and keeps its own Y.
                            GenerateCoordinate(recalculatedPositionNode.CreatedNode, recalculatedPreviousNode.X, recalculatedPositionNode.CreatedNode.Y);

                            // The first outgoing connector of the current node that has not been
                            // walked yet decides the next step.
                            targetDestinationNode = existConnectorsList.FirstOrDefault(c =>
                                c.FromId == recalculatedPositionNode.CreatedNode.Id &&
                                !visitedWays.Any(v => v.Id == c.FromId && v.Value == c.ToId)
                            )?.ToId;

                            // The walk stops when the next step would reach the end node or when
                            // no unvisited connector is left. The end node is placed separately at
                            // the end.
                            if (targetDestinationNode == endNode.CreatedNode.Id || targetDestinationNode == null)
                                break;

                            visitedWays.Add(new { Id = recalculatedPositionNode.CreatedNode.Id, Value = targetDestinationNode.Value });
                            recalculatedPreviousNode = recalculatedPositionNode.CreatedNode;
                            recalculatedPositionNode = existNodesList.FirstOrDefault(x => x.CreatedNode.Id == targetDestinationNode);
                        }
                        while (recalculatedPositionNode != null && targetDestinationNode.Value != recalculatedPositionNode.SourceActionId);
                    }
                }

                // создание ребра к узлу разветвления
                var existTempGateway = existNodesList.First(x => x.CreatedNode.Id == fromNode).CreatedNode;

                // Links the branching node to its gateway, completing block → gateway → branch
                // targets.
                TempExistConnector conn = new()
                {
                    From = existTempGateway,
                    FromId = fromNode,
                    To = gateway.CreatedNode,
                    ToId = gateway.CreatedNode.Id
                };
                existConnectorsList.Add(conn);
            }

            // Создание коннекторов в диаграмме
            foreach (var conn in existConnectorsList)
            {
                // Every kept connector is emitted with the same fixed point indices and markers,
                // and its waypoints travel with it.
                rootNode.Connectors.Add(new CompiledMapConnector
                {
                    Id = conn.Id,
                    BeginNodeId = conn.FromId,
                    BeginNodePointIndex = 4,
                    EndNodeId = conn.ToId,
                    EndNodePointIndex = 7,
                    MarkerStart = "line",
                    MarkerEnd = "arrowclosed",
                    Waypoints = conn.Waypoints
                });
            }

            // maxX includes the gateways and the shifted branch nodes.
            double maxX = rootNode.Children.Max(x => x.X);
            var endCompiledNode = rootNode.Children.Find(x => x.Type == "end_event_none");
            // Children.First() is the start node (Y = 30), so the end node lands at Y = 30 and X =
            // maxX + 100 + endWidth + 60.
            GenerateCoordinate(endCompiledNode, maxX + 100, rootNode.Children.First().Y);

            // Only connectors into the end node that carry the four-point route are touched. Point
            // 0 stays at the source, and points 1–3 follow the end node's final position.
            foreach (var waypoints in existConnectorsList.Where(x => x.ToId == endCompiledNode.Id && x.Waypoints.Count == 4).Select(x => x.Waypoints))
            {
                waypoints[1].X = waypoints[2].X = (int)(endCompiledNode.X - 10);
                waypoints[2].Y = waypoints[3].Y = (int)endCompiledNode.Y;
                waypoints[3].X = (int)endCompiledNode.X;
            }

            // With DisableConnections set, the nodes keep their positions but the map has no
            // connectors.
            if (parametersModel.DisableConnections == true)
            {
                rootNode.Connectors = [];
            }

            return rootNode;
        }

        /// <summary>
        /// Root for the graph-based diagram. It carries the project id, and no template is set on
        /// it.
        /// </summary>
        private static CompiledMap CreateRootNode(TaskRecorderProject project, NotationElementIds notationElementIds)
        {
            return new CompiledMap
            {
                Text = project.Name,
                ProjectId = project.Id,
                NotationElementId = notationElementIds.SuperProcessElementId,
                Width = 60,
                Height = 40
            };
        }

        /// <summary>
        /// The start node is created at (10, 30), but LayoutBpmnDiagram later places it at grid
        /// cell [0, 0]. The template is optional and its id stays null when absent.
        /// </summary>
        private static TempExistNode CreateStartNode(string startNodeName, NotationElementIds notationElementIds, NodeTemplate startNodeTemplate)
        {
            var startShape = DefaultShapeSettings.GetSize(
                notation: "bpmn",
                element: "start_event_none",
                factor: 1);

            TempExistNode startNode = new()
            {
                CreatedNode = new CompiledMapNode
                {
                    Text = startNodeName,
                    Type = "start_event_none",
                    NotationElementId = notationElementIds.StartElementId,
                    Width = startShape.Width,
                    Height = startShape.Height,
                    X = 10,
                    Y = 30,
                    NodeTemplateId = startNodeTemplate?.Id
                },
                SourceActionId = Guid.NewGuid()
            };
            return startNode;
        }

        /// <summary>
        /// No position is set here. The end node gets one only if GetAllPaths places it on the
        /// grid.
        /// </summary>
        private static TempExistNode CreateEndNode(string endNodeName, NotationElementIds notationElementIds, NodeTemplate endNodeTemplate)
        {
            var endShape = DefaultShapeSettings.GetSize(
                notation: "bpmn",
                element: "end_event_none",
                factor: 1);

            TempExistNode endNode = new()
            {
                CreatedNode = new CompiledMapNode
                {
                    Text = endNodeName,
                    Type = "end_event_none",
                    NotationElementId = notationElementIds.EndElementId,
                    Width = endShape.Width,
                    Height = endShape.Height,
                    NodeTemplateId = endNodeTemplate?.Id
                },
                SourceActionId = Guid.NewGuid()
            };

            return endNode;
        }

        /// <summary>
        /// Text holds the graph node's name, and CompileBpmnDiagram later matches edges to nodes by
        /// that text, so names need to be unique for edges to land on the right node.
        /// </summary>
        private static TempExistNode CreateTaskNode(string nodeName, NotationElementIds notationElementIds, NodeTemplate taskNodeTemplate)
        {
            var taskShape = DefaultShapeSettings.GetSize(
                notation: "bpmn",
                element: "task",
                factor: 1);

            TempExistNode taskNode = new()
            {
                CreatedNode = new CompiledMapNode
                {
                    Type = "task",
                    Text = nodeName,
                    Width = taskShape.Width,
                    Height = taskShape.Height,
                    NotationElementId = notationElementIds.TaskElementId,
                    NodeTemplateId = taskNodeTemplate?.Id
                },
                SourceActionId = Guid.NewGuid()
            };

            return taskNode;
        }

        /// <summary>
        /// Reads CreatedNode from both arguments, so neither may be null.
        /// </summary>
        private static TempExistConnector CreateConnector(TempExistNode sourceNode, TempExistNode targetNode)
        {
            TempExistConnector conn = new()
            {
                From = sourceNode.CreatedNode,
                To = targetNode.CreatedNode,
                FromId = sourceNode.CreatedNode.Id,
                ToId = targetNode.CreatedNode.Id
            };
            return conn;
        }

        private static TempExistNode CreateGateway(string gatewayType, NotationElementIds notationElementIds, NodeTemplate gatewayNodeTemplate)
        {
            var gatewayShape = DefaultShapeSettings.GetSize("bpmn", "gateway_xor", 1);
            var gatewayId = Guid.NewGuid();

            // The Text prefix ("in_" or "out_") is how RehandleEdgesGraph tells the two gateway
            // kinds apart. The explicit Id makes the Guid in the text the same as the node id.
            TempExistNode gateway = new()
            {
                CreatedNode = new CompiledMapNode
                {
                    Id = gatewayId,
                    Type = "gateway_xor",
                    Text = gatewayType + gatewayId.ToString(),
                    NotationElementId = notationElementIds.IfElementId,
                    Width = gatewayShape.Width,
                    Height = gatewayShape.Height,
                    NodeTemplateId = gatewayNodeTemplate?.Id
                },
                SourceActionId = Guid.NewGuid()
            };
            return gateway;
        }

        /// <summary>
        /// Sorts connectors in place by descending span, the distance in the node list from source
        /// index to target index. Example: an edge from index 1 to 4 (span 3) comes before one from
        /// 2 to 3 (span 1). Connectors whose ends are not in the list compare as equal to
        /// everything.
        /// </summary>
        private static void SortEdges(List<TempExistNode> nodes, List<TempExistConnector> connectors)
        {
            connectors.Sort((a, b) =>
            {
                TempExistNode sourceNodeA = nodes.Find(node => node.CreatedNode.Id == a.FromId);
                TempExistNode sourceNodeB = nodes.Find(node => node.CreatedNode.Id == b.FromId);
                TempExistNode targetNodeA = nodes.Find(node => node.CreatedNode.Id == a.ToId);
                TempExistNode targetNodeB = nodes.Find(node => node.CreatedNode.Id == b.ToId);

                if (sourceNodeA != null && sourceNodeB != null && targetNodeA != null && targetNodeB != null)
                {
                    // Equal spans return 0. List.Sort is not stable, so edges with equal spans may
                    // come out in any relative order.
                    if ((nodes.IndexOf(targetNodeA) - nodes.IndexOf(sourceNodeA)) == (nodes.IndexOf(targetNodeB) - nodes.IndexOf(sourceNodeB)))
                        return 0;
                    else if ((nodes.IndexOf(targetNodeA) - nodes.IndexOf(sourceNodeA)) >= (nodes.IndexOf(targetNodeB) - nodes.IndexOf(sourceNodeB)))
                        return -1;
                    else
                        return 1;
                }
                else
                    return 0;
            }
            );
        }

        /// <summary>
        /// Mutable value type for a cell centre. CalculateNewPositions reuses one local copy for
        /// every node.
        /// </summary>
        struct Coordinate
        {
            public double X;
            public double Y;
        }

        /// <summary>
        /// Returns the centre of each cell in an m×n grid of 200×130 cells, starting at (85, 65).
        /// Example: cell [1, 2] has its centre at (85 + 2·200, 65 + 130) = (485, 195).
        /// </summary>
        private static Coordinate[,] CreateCenterCoordsGrid(int m, int n)
        {
            int CellWidth = 200;
            int CellHeight = 130;

            int StartX = 85;
            int StartY = 65;

            Coordinate[,] result = new Coordinate[m, n];
            for (int i = 0; i < m; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    result[i, j] = new Coordinate
                    {
                        X = StartX + j * CellWidth,
                        Y = StartY + i * CellHeight
                    };
                }
            }
            return result;
        }

        /// <summary>
        /// Depth-first search with explicit stacks that collects every start→end path which does
        /// not revisit a node, sorted longest first. As a side effect it also fills bpmnGrid with
        /// each node's cell, and LayoutBpmnDiagram relies on that.
        /// </summary>
        private static List<List<TempExistNode>> GetAllPaths(Graph bpmnGraph, TempExistNode startNode, TempExistNode endNode, TempExistNode[,] bpmnGrid)
        {
            List<List<TempExistNode>> paths = [];
            Stack<TempExistNode> nodesStack = new();
            Stack<List<TempExistNode>> visitedNodesStack = new();

            nodesStack.Push(startNode);
            visitedNodesStack.Push([startNode]);
            TempExistNode currentNode;
            List<TempExistNode> currentVisitedNodes;

            // The start node is always the top-left cell. Every other placement is relative to the
            // cell of the node it was reached from.
            bpmnGrid[0, 0] = startNode;
            // Nodes already given a grid cell. Each node is placed once, the first time it is seen
            // as a child of a node that is on the grid.
            HashSet<TempExistNode> visitedNodesInTable2 = new();
            visitedNodesInTable2.Add(startNode);

            while (nodesStack.Count > 0)
            {
                currentNode = nodesStack.Peek();

                nodesStack.Pop();

                // The path is copied because later additions must not change the list still on the
                // stack for other branches.
                currentVisitedNodes = new(visitedNodesStack.Peek());

                visitedNodesStack.Pop();

                // A path is recorded when it reaches the end node, but the end node's neighbours
                // are still explored; it normally has none.
                if (currentNode == endNode)
                    paths.Add(currentVisitedNodes);

                // Counts children of the current node that were placed through the branching rule,
                // moving each later child one row further down.
                var i = 0;
                // Children are pushed in adjacency order but popped last-first, so the last
                // child's subtree is expanded and placed first.
                foreach (var childNode in bpmnGraph.AdjacentList[currentNode])
                {
                    if (!currentVisitedNodes.Contains(childNode))
                    {
                        nodesStack.Push(childNode);
                        currentVisitedNodes.Add(childNode);
                        visitedNodesStack.Push(new(currentVisitedNodes));

                        // Grid placement happens when a child is first pushed. Its cell is one
                        // column right of its parent's cell.
                        if (!visitedNodesInTable2.Contains(childNode))
                        {
                            var nodePosition = GetNodeGridPosition(bpmnGrid, currentNode);

                            int row = nodePosition.Item1;
                            int col = nodePosition.Item2;

                            {
                                // A parent that is not on the grid returns (-1, -1). Its child is
                                // then not placed and not marked, so another parent can still
                                // place it later.
                                if (row >= 0 && col >= 0 && row <= bpmnGrid.GetLength(0) - 1 && col <= bpmnGrid.GetLength(1) - 1)
                                {
                                    // When the parent has one outgoing edge and the cell to its
                                    // right is free, the child goes straight across and i does not
                                    // grow.
                                    if (bpmnGraph.AdjacentList[currentNode].Count == 1 && bpmnGrid[row + i, col + 1] == null)
                                    {
                                        bpmnGrid[row + i, col + 1] = childNode;
                                    }
                                    else
                                    {
                                        if (bpmnGrid[row + i, col + 1] == null)
                                        {
                                            bpmnGrid[row + i, col + 1] = childNode;
                                        }
                                        else
                                        {
                                            // The target cell is taken, so the row is mirrored
                                            // from the bottom. Example: a 6-row grid, parent in
                                            // row 0, i = 1 gives row 6 − 1 − 1 = 4.
                                            bpmnGrid[(bpmnGrid.GetLength(0) - 1) - (row + i), col + 1] = childNode;
                                        }
                                        i++;
                                    }
                                    visitedNodesInTable2.Add(childNode);
                                }
                            }
                        }
                        // Undoes the add above, so the next sibling is checked against the path of
                        // the current node only.
                        currentVisitedNodes.Remove(childNode);
                    }
                }
            }

            // Longest paths first. Paths of equal length may end up in any order.
            paths.Sort(
                (a, b) =>
                {
                    if (a.Count == b.Count) return 0;
                    if (a.Count > b.Count) return -1; else return 1;
                }
                );

            return paths;
        }

        /// <summary>
        /// Row-major linear scan. It returns the first cell that holds the node by reference, or
        /// (-1, -1) when the node is not on the grid.
        /// </summary>
        private static (int, int) GetNodeGridPosition(TempExistNode[,] bpmnGrid, TempExistNode node)
        {
            for (int i = 0; i < bpmnGrid.GetLength(0); i++)
            {
                for (int j = 0; j < bpmnGrid.GetLength(1); j++)
                {
                    if (bpmnGrid[i, j] == node)
                        return (i, j);
                }
            }

            return (-1, -1);
        }

        /// <summary>
        /// Turns grid cells into top-left coordinates. Nodes that are not on the grid keep the X
        /// and Y they already had.
        /// </summary>
        private static void CalculateNewPositions(List<TempExistNode> nodes, TempExistNode[,] bpmnGrid, Coordinate[,] centerCoordsGrid)
        {
            Coordinate nodeCoords = new Coordinate { X = 0, Y = 0 };
            TempExistNode currentNode = null;
            int NodeIndex = 0;

            for (int i = 0; i < bpmnGrid.GetLength(0); i++)
            {
                for (int j = 0; j < bpmnGrid.GetLength(1); j++)
                {
                    currentNode = bpmnGrid[i, j];
                    if (currentNode != null)
                    {
                        // Centre minus half the size. Example: a 100×80 node in cell [1, 2] gets X
                        // = 485 − 50 = 435 and Y = 195 − 40 = 155.
                        nodeCoords.X = centerCoordsGrid[i, j].X - currentNode.CreatedNode.Width / 2;
                        nodeCoords.Y = centerCoordsGrid[i, j].Y - currentNode.CreatedNode.Height / 2;

                        NodeIndex = nodes.IndexOf(currentNode);

                        nodes[NodeIndex].CreatedNode.X = nodeCoords.X;
                        nodes[NodeIndex].CreatedNode.Y = nodeCoords.Y;
                    }
                }
            }
        }

        /// <summary>
        /// True when any column strictly between the two columns holds a node in either the source
        /// row or the target row. Example: columns 1 and 4 check columns 2 and 3.
        /// </summary>
        private static bool NodesInBetween(int sourceRow, int sourceCol, int targetRow, int targetCol, TempExistNode[,] bpmnGrid)
        {
            for (int i = sourceCol + 1; i < targetCol; i++)
            {
                if (bpmnGrid[sourceRow, i] != null || bpmnGrid[targetRow, i] != null)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Adjusts connector attachment points around gateways, based on where the endpoints sit on
        /// the grid. Gateways are told apart by their Text prefix, so this must run before
        /// CompileBpmnDiagram clears gateway text. Connectors at index k in connectors and
        /// compiledConnectors must describe the same edge.
        /// </summary>
        private static void RehandleEdgesGraph(List<TempExistNode> nodes, List<TempExistConnector> connectors, List<CompiledMapNode> compiledNodes, List<CompiledMapConnector> compiledConnectors, TempExistNode[,] bpmnGrid)
        {
            // Lazy queries. They are re-run on each enumeration and on each Contains call below.
            var inGatewayNodes = nodes.Where(node => node.CreatedNode.Type == "gateway_xor" && node.CreatedNode.Text.StartsWith("in_"));
            var outGatewayNodes = nodes.Where(node => node.CreatedNode.Type == "gateway_xor" && node.CreatedNode.Text.StartsWith("out_"));

            List<TempExistConnector> ingoingEdges = [];
            List<TempExistConnector> outgoingEdges = [];

            int edgeIndex = 0;
            int sourceNodeInputGridPosition = 0;
            int sourceNodeOutputGridPosition = 0;
            TempExistNode sourceNode;

            int gridRowPosition = 0;
            int gridColPosition = 0;
            int targetRowPosition = 0;
            int targetColPosition = 0;

            // Alternative point indices. Connectors are created with begin 4 and end 7, and each
            // case below overrides one or both ends.
            int[] fromPointsPositions = [2, 4, 0, 6];
            int[] toPointsPositions = [1, 7, 3, 5];

            foreach (var gateway in inGatewayNodes)
            {
                ingoingEdges = connectors.Where(edge => edge.ToId == gateway.CreatedNode.Id).ToList();

                foreach (var conn in ingoingEdges)
                {
                    // The position in connectors is used as the position in compiledConnectors,
                    // which holds because LayoutBpmnDiagram builds the compiled list from
                    // connectors in the same order.
                    edgeIndex = connectors.IndexOf(conn);

                    sourceNodeInputGridPosition = nodes.FindIndex(node => node.CreatedNode.Id == conn.FromId);
                    sourceNode = nodes[sourceNodeInputGridPosition];
                    var posX = GetNodeGridPosition(bpmnGrid, sourceNode);
                    gridRowPosition = posX.Item1;
                    gridColPosition = posX.Item2;

                    var posY = GetNodeGridPosition(bpmnGrid, gateway);
                    targetRowPosition = posY.Item1;
                    targetColPosition = posY.Item2;

                    // The source is in an earlier column. A source in a lower-numbered row
                    // (smaller Y) ends at point 1, one in a higher-numbered row ends at point 3,
                    // and one in the same row keeps the defaults.
                    if (gridColPosition < targetColPosition)
                    {
                        if (gridRowPosition < targetRowPosition)
                        {
                            compiledConnectors[edgeIndex].EndNodePointIndex = toPointsPositions[0];
                        }
                        else if (gridRowPosition > targetRowPosition)
                        {
                            compiledConnectors[edgeIndex].EndNodePointIndex = toPointsPositions[2];
                        }
                    }
                    else
                    {
                        // The source is in the same column or further right, so both ends are
                        // switched: begin 0, end 3.
                        compiledConnectors[edgeIndex].BeginNodePointIndex = fromPointsPositions[2];
                        compiledConnectors[edgeIndex].EndNodePointIndex = toPointsPositions[2];
                    }
                }
            }

            foreach (var gateway in outGatewayNodes)
            {
                outgoingEdges = connectors.Where(edge => edge.FromId == gateway.CreatedNode.Id).ToList();

                foreach (var conn in outgoingEdges)
                {
                    edgeIndex = connectors.IndexOf(conn);

                    // Here the lookup is on ToId, so this node is the edge's target, and its grid
                    // cell is compared with the out-gateway's cell.
                    sourceNodeOutputGridPosition = nodes.FindIndex(node => node.CreatedNode.Id == conn.ToId);
                    sourceNode = nodes[sourceNodeOutputGridPosition];

                    var posX = GetNodeGridPosition(bpmnGrid, gateway);
                    gridRowPosition = posX.Item1;
                    gridColPosition = posX.Item2;

                    var posY = GetNodeGridPosition(bpmnGrid, sourceNode);
                    targetRowPosition = posY.Item1;
                    targetColPosition = posY.Item2;

                    // The target is further right. When the target is an in-gateway only its end
                    // point changes; otherwise only the begin point changes. Which point is used
                    // depends on whether the target's row is higher or lower.
                    if (gridColPosition < targetColPosition)
                    {
                        if (gridRowPosition < targetRowPosition)
                        {
                            if (inGatewayNodes.Contains(sourceNode))
                                compiledConnectors[edgeIndex].EndNodePointIndex = toPointsPositions[0];
                            else
                                compiledConnectors[edgeIndex].BeginNodePointIndex = fromPointsPositions[2];
                        }
                        else if (gridRowPosition > targetRowPosition)
                        {
                            if (inGatewayNodes.Contains(sourceNode))
                                compiledConnectors[edgeIndex].EndNodePointIndex = toPointsPositions[2];
                            else
                                compiledConnectors[edgeIndex].BeginNodePointIndex = fromPointsPositions[0];
                        }
                        else if (inGatewayNodes.Contains(sourceNode) && !NodesInBetween(gridRowPosition, gridColPosition, targetRowPosition, targetColPosition, bpmnGrid))
                        {
                            // Same row, target is an in-gateway, and nothing sits between them:
                            // begin 2 and end 1.
                            compiledConnectors[edgeIndex].BeginNodePointIndex = fromPointsPositions[0];
                            compiledConnectors[edgeIndex].EndNodePointIndex = toPointsPositions[0];
                        }
                    }
                    else
                    {
                        // The target is in the same column or further left, so both ends are
                        // switched as for back edges into in-gateways: begin 0, end 3.
                        compiledConnectors[edgeIndex].BeginNodePointIndex = fromPointsPositions[2];
                        compiledConnectors[edgeIndex].EndNodePointIndex = toPointsPositions[2];
                    }
                }
            }
        }

        /// <summary>
        /// Sorts the compiled nodes by X in place, then pulls each node left so that it starts at
        /// most 35 after the right edge of the node before it in that order. Nodes in different
        /// rows are chained together by X alone.
        /// </summary>
        private static void ResizeDiagramLength(List<CompiledMapNode> compiledNodes, TempExistNode[,] bpmnGrid)
        {
            // Сортируем узлы по оси X от меньшего к большему
            compiledNodes.Sort(
                (a, b) =>
                {
                    if (a.X == b.X) return 0;
                    if (a.X > b.X) return 1; else return -1;
                }
                );

            CompiledMapNode sourceNode, targetNode;

            // Сокращаем расстояние между соседними узлами, если оно больше 35
            for (int i = 0; i <= compiledNodes.Count - 2; i++)
            {
                sourceNode = compiledNodes[i];
                targetNode = compiledNodes[i + 1];

                // Example: a node at X = 60 that is 100 wide, followed by one at X = 300, gives a
                // gap of 140, so the second node moves to 60 + 100 + 35 = 195. Gaps of 35 or less
                // are left as they are.
                if (targetNode.X - (sourceNode.X + sourceNode.Width) > 35)
                {
                    compiledNodes[i + 1].X = sourceNode.X + sourceNode.Width + 35;
                }
            }
        }

        /// <summary>
        /// Runs the grid layout in a fixed order. Edges are sorted first because their order sets
        /// each node's child order in the Graph. GetAllPaths then fills the grid,
        /// CalculateNewPositions reads it, connectors are emitted, and their points are adjusted
        /// before the widths are squeezed.
        /// </summary>
        private static (List<CompiledMapNode>, List<CompiledMapConnector>) LayoutBpmnDiagram(List<TempExistNode> nodes, List<TempExistConnector> connectors)
        {
            SortEdges(nodes, connectors);

            // An N×N grid for N nodes leaves room for every node in one row or one column.
            TempExistNode[,] bpmnGrid = new TempExistNode[nodes.Count, nodes.Count];

            for (int i = 0; i < nodes.Count; i++)
            {
                for (int j = 0; j < nodes.Count; j++)
                {
                    bpmnGrid[i, j] = null;
                }
            }

            var centerCoordsGrid = CreateCenterCoordsGrid(nodes.Count, nodes.Count);
            var bpmnGraph = new Graph(nodes.Count);

            for (int i = 0; i < nodes.Count; i++)
            {
                bpmnGraph.AddNode(nodes[i]);
            }

            for (int i = 0; i < connectors.Count; i++)
            {
                // Connectors whose ends are not in the node list are left out of the Graph, but
                // they are still emitted below.
                var sourceNode = nodes.Find(node => node.CreatedNode.Id == connectors[i].FromId);
                var targetNode = nodes.Find(node => node.CreatedNode.Id == connectors[i].ToId);

                if (sourceNode != null && targetNode != null)
                {
                    bpmnGraph.AddEdge(sourceNode, targetNode);
                }
            }

            // Start and end are found by Type, so there must be one node of each.
            // CompileBpmnDiagram always adds both.
            var startNode = nodes.Find(node => node.CreatedNode.Type == "start_event_none");
            var endNode = nodes.Find(node => node.CreatedNode.Type == "end_event_none");

            List<List<TempExistNode>> allPaths;

            // The grid filled in this call is what positions the nodes. The path list itself is
            // not read here.
            allPaths = GetAllPaths(bpmnGraph, startNode, endNode, bpmnGrid);

            CalculateNewPositions(nodes, bpmnGrid, centerCoordsGrid);

            // Перевод нод и коннекторов в структуру CompiledMap
            List<CompiledMapNode> compiledNodes = [];
            List<CompiledMapConnector> compiledConnectors = [];

            foreach (var node in nodes)
            {
                compiledNodes.Add(node.CreatedNode);
            }

            // Built from connectors in the same order, which RehandleEdgesGraph depends on when it
            // uses one list's index in the other.
            foreach (var conn in connectors)
            {
                compiledConnectors.Add(new CompiledMapConnector
                {
                    Id = conn.Id,
                    BeginNodeId = conn.FromId,
                    BeginNodePointIndex = 4,
                    EndNodeId = conn.ToId,
                    EndNodePointIndex = 7,
                    MarkerStart = "line",
                    MarkerEnd = "arrowclosed",
                    Waypoints = conn.Waypoints
                });
            }

            // Перестроение ребер графа
            RehandleEdgesGraph(nodes, connectors, compiledNodes, compiledConnectors, bpmnGrid);

            // Перестроение длины диаграммы
            ResizeDiagramLength(compiledNodes, bpmnGrid);

            // compiledNodes has been re-sorted by X by ResizeDiagramLength, so the children of the
            // root come in that order.
            return (compiledNodes, compiledConnectors);
        }

        /// <summary>
        /// Генерация карты процесса по словарю
        /// </summary>
        public static CompiledMap CompileBpmnDiagram(
            TaskRecorderProject project,
            ProcessGraph processGraph,
            TaskRecorderProjectExportParametersModel parametersModel,
            NotationElementIds notationElementIds,
            BpmnDiagramNodeTemplates bpmnDiagramNodeTemplates,
            string startNodeLabel,
            string endNodeLabel)
        {
            // Turns a ProcessGraph into a laid-out BPMN diagram. Graph nodes named like the start
            // or end label map onto the created start and end events, and every other name becomes
            // a task.
            CompiledMap rootNode = CreateRootNode(project, notationElementIds);

            List<TempExistNode> existNodesList = [];
            List<TempExistConnector> existConnectorsList = [];

            int amountOfNodes = processGraph.Nodes.Count;
            int amountOfEdges = processGraph.Edges.Count;

            // With no graph nodes the root is returned with no children and no connectors, not
            // even start and end events.
            if (amountOfNodes == 0)
                return rootNode;

            TempExistNode startNode = CreateStartNode(startNodeLabel, notationElementIds, bpmnDiagramNodeTemplates.StartNodeTemplate);
            TempExistNode endNode = CreateEndNode(endNodeLabel, notationElementIds, bpmnDiagramNodeTemplates.EndNodeTemplate);

            // List order is start, tasks, end. Gateways are inserted next to their node later, so
            // edge spans in SortEdges follow this order.
            existNodesList.Add(startNode);

            // Добавление задач
            for (int i = 0; i < amountOfNodes; i++)
            {
                // Names matching either label are skipped, because those graph nodes are the start
                // and end events.
                if (processGraph.Nodes[i].Name != startNodeLabel && processGraph.Nodes[i].Name != endNodeLabel)
                {
                    existNodesList.Add(CreateTaskNode(processGraph.Nodes[i].Name, notationElementIds, bpmnDiagramNodeTemplates.TaskNodeTemplate));
                }
            }

            existNodesList.Add(endNode);

            // Self-loops are dropped before connectors are built.
            var filteredEdges = processGraph.Edges.Where(edge => edge.Source != edge.Target).ToList();
            amountOfEdges = filteredEdges.Count;
            // Добавление ребер
            for (int i = 0; i < amountOfEdges; i++)
            {
                // Edges resolve to nodes by text, and the first match wins. An edge naming a node
                // that is not in the list gives null here, and CreateConnector then throws.
                var sourceTempNode = existNodesList.Find(node => node.CreatedNode.Text == filteredEdges[i].Source);
                var targetTempNode = existNodesList.Find(node => node.CreatedNode.Text == filteredEdges[i].Target);

                existConnectorsList.Add(CreateConnector(sourceTempNode, targetTempNode));
            }

            // Out and in connectors of every node are captured before any gateway is inserted, so
            // later rewiring does not change which nodes count as branching or merging.
            Dictionary<Guid, List<TempExistConnector>> outConnectors = [];
            Dictionary<Guid, List<TempExistConnector>> inConnectors = [];

            foreach (TempExistNode node in existNodesList)
            {
                outConnectors.Add(node.CreatedNode.Id, [.. existConnectorsList.Where(edge => edge.FromId == node.CreatedNode.Id)]);
                inConnectors.Add(node.CreatedNode.Id, [.. existConnectorsList.Where(edge => edge.ToId == node.CreatedNode.Id)]);
            }

            // Создание копий для самостоятельной итерации
            var existNodesListNow = new List<TempExistNode>(existNodesList);
            var existConnectorsListNow = new List<TempExistConnector>(existConnectorsList);

            // Создание и присваивание узлов-разветвлений
            foreach (var node in existNodesListNow)
            {
                // The loop runs over the copy because existNodesList gets insertions during the
                // loop. A node with more than one outgoing edge gets an "out_" gateway right after
                // it in the node list.
                if (outConnectors.ContainsKey(node.CreatedNode.Id) && outConnectors[node.CreatedNode.Id].Count > 1)
                {
                    TempExistNode gateway = CreateGateway("out_", notationElementIds, bpmnDiagramNodeTemplates.GatewayNodeTemplate);
                    int nodeIndex = existNodesList.IndexOf(node);
                    existNodesList.Insert(nodeIndex + 1, gateway);

                    // The node→gateway connector goes right after the first connector that enters
                    // the node. For a node with no incoming connector it goes to the front.
                    var graphEdge = existConnectorsList.Find(edge => edge.ToId == node.CreatedNode.Id);
                    var newConn = CreateConnector(node, gateway);

                    if (graphEdge != null)
                    {
                        existConnectorsList.Insert(existConnectorsList.IndexOf(graphEdge) + 1, newConn);
                    }
                    else
                    {
                        existConnectorsList.Insert(0, newConn);
                    }

                    // These are the same connector objects that are in existConnectorsList, so the
                    // original outgoing edges now leave from the gateway. Example: A→B and A→C
                    // become A→G, G→B and G→C.
                    foreach (var conn in outConnectors[node.CreatedNode.Id])
                    {
                        int index = existConnectorsList.IndexOf(conn);
                        existConnectorsList[index].From = gateway.CreatedNode;
                        existConnectorsList[index].FromId = gateway.CreatedNode.Id;
                    }
                }
                // A node with more than one incoming edge gets an "in_" gateway just before it. A
                // node can get both kinds of gateway.
                if (inConnectors.ContainsKey(node.CreatedNode.Id) && inConnectors[node.CreatedNode.Id].Count > 1)
                {
                    TempExistNode gateway = CreateGateway("in_", notationElementIds, bpmnDiagramNodeTemplates.GatewayNodeTemplate);
                    int nodeIndex = existNodesList.IndexOf(node);
                    existNodesList.Insert(nodeIndex, gateway);

                    // If the node already got an out-gateway, its original outgoing connectors
                    // start at that gateway now, so this finds the node→out-gateway connector.
                    var graphEdge = existConnectorsList.Find(edge => edge.From.Id == node.CreatedNode.Id);
                    var newConn = CreateConnector(gateway, node);

                    if (graphEdge != null)
                    {
                        existConnectorsList.Insert(existConnectorsList.IndexOf(graphEdge), newConn);
                    }
                    else
                    {
                        // The list holds at least the node's two incoming connectors here, so
                        // Count − 1 is a valid index, one before the last connector.
                        existConnectorsList.Insert(existConnectorsList.Count - 1, newConn);
                    }

                    // All original incoming edges now end at the gateway, and only gateway→node
                    // enters the node.
                    foreach (var conn in inConnectors[node.CreatedNode.Id])
                    {
                        int index = existConnectorsList.IndexOf(conn);
                        existConnectorsList[index].To = gateway.CreatedNode;
                        existConnectorsList[index].ToId = gateway.CreatedNode.Id;
                    }
                }
            }
            // Горизонтальное построение

            var diagramLayoutResult = LayoutBpmnDiagram(existNodesList, existConnectorsList);
            // Nodes come back in X order with positions set, and connectors come back with
            // adjusted attachment points.
            var compiledNodes = diagramLayoutResult.Item1;
            var compiledConnectors = diagramLayoutResult.Item2;

            // Генерация узлов в карте процесса
            foreach (var node in compiledNodes)
            {
                // Gateway text ("in_"/"out_" plus an id) is needed only by RehandleEdgesGraph
                // during layout, so it is cleared only after layout.
                if (node.Type == "gateway_xor")
                {
                    node.Text = "";
                }
                rootNode.Children.Add(node);
            }

            // With DisableConnections set, no connectors are emitted.
            if (parametersModel.DisableConnections == true)
            {
                rootNode.Connectors = [];
            }
            else foreach (var con in compiledConnectors)
                {
                    rootNode.Connectors.Add(con);
                }

            return rootNode;
        }

        /// <summary>
        /// Sets font and colours on every child whose Type is not "in_out". When isApplyHeatmap is
        /// true, it also shades nodes whose Text matches a stats Name by coverage; null counts as
        /// false. nodesStats must not be null.
        /// </summary>
        public static void ApplyHeatmap(CompiledMap rootNode, List<TaskRecorderProjectActionViewModel> nodesStats, bool? isApplyHeatmap = false)
        {
            // Scales coverage so the highest value maps to 100. With an empty list the factor is
            // 1, and no node matches, so only the default styles are applied.
            double heatmapCoef = nodesStats.Count > 0 ? 100d / nodesStats.Max(x => x.LogCoverage) : 1;

            foreach (var rootNodeChild in rootNode.Children.Where(x => x.Type != "in_out"))
            {
                rootNodeChild.Style ??= new();
                rootNodeChild.Style.FontSize = 14;
                rootNodeChild.Style.FillColor = "var(--bg-accent-node)";
                rootNodeChild.Style.BorderColor = "var(--fg-gray-primary)";

                // Matched by display text, and the first stats entry with that name is used.
                var projectModel = nodesStats.FirstOrDefault(x => x.Name == rootNodeChild.Text);
                if (projectModel != null)
                {
                    // Example: maximum coverage 0.8 gives a factor of 125, so a node at 0.4 gets
                    // 255 − 50 = 205, which is rgb(205,205,205). The node with the maximum
                    // coverage gets 155, the darkest shade.
                    int heatmapResult = 255 - (int)Math.Round(projectModel.LogCoverage * heatmapCoef);
                    if (isApplyHeatmap == true)
                    {
                        rootNodeChild.Style.FillColor = $"rgb({heatmapResult},{heatmapResult},{heatmapResult})";
                    }
                }
            }
        }

        /// <summary>
        /// Puts a node one step right of the given X: X = prevX + its own width + 60, Y = prevY.
        /// Example: prev (20, 50) and width 100 give (180, 50).
        /// </summary>
        private static void GenerateCoordinate(CompiledMapNode node, double prevX, double prevY)
        {
            // Only an exact (0, 0) takes this branch. It gives X = 0.1 + width + 60 and Y = 0.1
            // instead of using the prev values.
            if (prevX == 0 && prevY == 0)
            {
                node.X = 0.1 + node.Width + 60;
                node.Y = 0.1;
            }
            else
            {
                node.X = prevX + node.Width + 60;
                node.Y = prevY;
            }
        }
    }
}
