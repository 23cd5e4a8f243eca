/*
 * Turns a mined process graph of named steps and edges into a BPMN-style diagram map. The map is a
 * root super-process holding a start event, one task per step, an end event, and XOR gateways
 * wherever a node has several outgoing or incoming edges. Compile builds these temporary nodes and
 * connectors, matching edges to nodes by label text, then hands them to LayoutBpmnDiagram. The
 * layout sorts edges by span, builds an adjacency graph and walks it depth-first from the start
 * event to give each node a cell in a square grid. It then turns cells into pixel positions and
 * pulls nodes left to close wide horizontal gaps. All state lives in locals of one call; the
 * nested Graph and Coordinate types serve only the layout.
 */
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Entities.ProcessGraph;
using WelveLia.Shared.Constants;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelveLia.TaskMining.Export;

public static class BpmnDiagramCompiler
{
    /// <summary>
    /// Safety bound: max source→sink paths collected by the layout DFS.
    /// </summary>
    private const int MaxEnumeratedPaths = 50000;

    /// <summary>
    /// Safety bound: max DFS steps during layout (expanded with gateways). Reached
    /// only when the process is genuinely huge; truncation loses positional
    /// perfection.
    /// </summary>
    private const int MaxTraversalSteps = 500000;
    /// <summary>
    /// Builds the container that Compile returns; its Connectors and Children lists start empty and
    /// are filled after layout, so a process with no nodes yields it as is.
    /// </summary>
    private static CompiledMap CreateRootNode(string rootName, Guid? projectId, NotationElementIds notationElementIds)
    {
        return new CompiledMap
        {
            Id = Guid.NewGuid(),
            Type = "superProcess",
            Text = rootName,
            ProjectId = projectId,
            NotationElementId = notationElementIds.SuperProcessElementId,
            Width = 60,
            Height = 40,
            Connectors = new List<CompiledMapConnector>(),
            Children = new List<CompiledMapNode>(),
            PaperType = 0,
            PaperEnabled = false,
        };
    }
    /// <summary>
    /// Start event sized from the shared BPMN defaults. The X 10, Y 30 position is a fallback: the
    /// layout puts the start event in grid cell (0, 0) and then overwrites these values.
    /// </summary>
    private static TempExistNode CreateStartNode(string startNodeName,
         NotationElementIds notationElementIds,
         NodeTemplate startNodeTemplate)
    {
        var defaultStart = DefaultShapeSettings.GetSize("bpmn", "start_event_none");
        var startWidth = defaultStart.Width;
        var startHeight = defaultStart.Height;
        return new TempExistNode
        {
            CreatedNode = new CompiledMapNode
            {
                Id = Guid.NewGuid(),
                Text = startNodeName,
                Type = "start_event_none",
                NotationElementId = notationElementIds.StartElementId,
                Width = startWidth,
                Height = startHeight,
                X = 10,
                Y = 30,
                NodeTemplateId = startNodeTemplate.Id,
            },
            SourceActionId = Guid.NewGuid()
        };
    }
    /// <summary>
    /// End event; no coordinates are set here, so its position comes entirely from the grid cell
    /// the layout traversal gives it.
    /// </summary>
    private static TempExistNode CreateEndNode(string endNodeName,
        NotationElementIds notationElementIds,
        NodeTemplate endNodeTemplate)
    {
        var defaultEnd = DefaultShapeSettings.GetSize("bpmn", "end_event_none");
        var endWidth = defaultEnd.Width;
        var endHeight = defaultEnd.Height;
        return new TempExistNode
        {
            CreatedNode = new CompiledMapNode
            {
                Id = Guid.NewGuid(),
                Text = endNodeName,
                Type = "end_event_none",
                NotationElementId = notationElementIds.EndElementId,
                Width = endWidth,
                Height = endHeight,
                NodeTemplateId = endNodeTemplate.Id,
            },
            SourceActionId = Guid.NewGuid()
        };
    }

    /// <summary>
    /// One task per process step; Text holds the step name, which Compile later uses to match
    /// process edges to nodes, so two steps with one name resolve to the first task created.
    /// </summary>
    private static TempExistNode CreateTaskNode(
        string nodeName,
        NotationElementIds notationElementIds,
        NodeTemplate taskNodeTemplate)
    {
        var defaultTask = DefaultShapeSettings.GetSize("bpmn", "task");
        var taskWidth = defaultTask.Width;
        var taskHeight = defaultTask.Height;
        return new TempExistNode
        {
            CreatedNode = new CompiledMapNode
            {
                Id = Guid.NewGuid(),
                Type = "task",
                Text = nodeName,
                Width = taskWidth,
                Height = taskHeight,
                NotationElementId = notationElementIds.TaskElementId,
                NodeTemplateId = taskNodeTemplate.Id,
            },
            SourceActionId = Guid.NewGuid()
        };
    }
    /// <summary>
    /// Links the two created nodes both by reference (From/To) and by Id (FromId/ToId); the gateway
    /// rewiring in Compile updates both pairs together, and the layout looks nodes up by the Ids.
    /// </summary>
    private static TempExistConnector CreateConnector(TempExistNode sourceNode, TempExistNode targetNode)
    {
        return new TempExistConnector
        {
            From = sourceNode.CreatedNode,
            To = targetNode.CreatedNode,
            FromId = sourceNode.CreatedNode.Id,
            ToId = targetNode.CreatedNode.Id,

        };
    }
    /// <summary>
    /// Text is the prefix plus the node's own Guid, so every gateway gets a distinct label; Compile
    /// blanks it once layout is done.
    /// </summary>
    private static TempExistNode CreateGateway(string gatewayType,
        NotationElementIds notationElementIds,
        NodeTemplate gatewayNodeTemplate)
    {
        var defaultGw = DefaultShapeSettings.GetSize("bpmn", "gateway_xor");
        var gatewayWidth = defaultGw.Width;
        var gatewayHeight = defaultGw.Height;
        var gatewayId = Guid.NewGuid();
        return new TempExistNode
        {
            CreatedNode = new CompiledMapNode
            {
                Id = gatewayId,
                Type = "gateway_xor",
                Text = gatewayType + gatewayId.ToString(),
                NotationElementId = notationElementIds.IfElementId,
                Width = gatewayWidth,
                Height = gatewayHeight,
                NodeTemplateId = gatewayNodeTemplate.Id,
            },
            SourceActionId = Guid.NewGuid()
        };
    }

    /// <summary>
    /// Orders connectors by how far apart their ends sit in the node list, target index minus
    /// source index, largest first: with nodes at indices 0..4, an edge 0→3 (span 3) sorts ahead of
    /// 1→2 (span 1). Connectors whose ends can't be found compare as equal. LayoutBpmnDiagram adds
    /// graph edges in this order, so it decides each node's successor order and thus which child
    /// keeps the parent's row during grid placement.
    /// </summary>
    private static void SortEdges(List<TempExistNode> nodes, List<TempExistConnector> connectors)
    {
        connectors.Sort((a, b) =>
        {
            var aSource = nodes.Find(node => node.CreatedNode.Id == a.FromId);
            var bSource = nodes.Find(node => node.CreatedNode.Id == b.FromId);
            var aTarget = nodes.Find(node => node.CreatedNode.Id == a.ToId);
            var bTarget = nodes.Find(node => node.CreatedNode.Id == b.ToId);
            if (aSource != null &&
                bSource != null &&
                aTarget != null &&
                bTarget != null)
            {
                // A backward edge, whose target sits earlier in the list, has a negative span and
                // sorts after every forward one.
                if (nodes.IndexOf(aTarget) - nodes.IndexOf(aSource) == nodes.IndexOf(bTarget) - nodes.IndexOf(bSource))
                    return 0;
                else if (nodes.IndexOf(aTarget) - nodes.IndexOf(aSource) >= nodes.IndexOf(bTarget) - nodes.IndexOf(bSource))
                    return -1;
                else
                    return 1;
            }
            else
                return 0;
        });
    }
    /// <summary>
    /// Pixel centre of each layout cell: m counts rows and n columns. Rows are 130 apart starting
    /// at Y 65 and columns 200 apart starting at X 85, so cell (row 1, column 2) is centred at X
    /// 485, Y 195.
    /// </summary>
    private static Coordinate[,] CreateCenterCoordsGrid(int m, int n)
    {
        var bpmnNodeDefaultSize = 85;
        var absoluteXCoordinate = bpmnNodeDefaultSize;
        var absoluteYCoordinate = 65;
        var gridWidth = 200;
        var gridHeight = 130;
        var coords = new Coordinate[m, n];

        for (int i = 0; i < m; i++)
            for (int j = 0; j < n; j++)
                coords[i, j] = new Coordinate { X = absoluteXCoordinate + j * gridWidth, Y = absoluteYCoordinate + i * gridHeight };
        return coords;
    }

    /// <summary>
    /// Streaming enumeration of every simple source→sink path.
    ///
    /// 1. Streams paths via an explicit DFS stack (no recursion).
    /// 2. Caps enumeration at <see cref="MaxEnumeratedPaths"/> paths and
    ///    <see cref="MaxTraversalSteps"/> total steps.
    /// 3. Only retains paths reaching <paramref name="endNode"/>.
    ///
    /// While traversing, each node is placed once into <paramref name="bpmnGrid"/>
    /// one column right of its predecessor; siblings behind a branching node
    /// go to successive rows. Paths are returned longest first.
    /// </summary>
    private static List<List<TempExistNode>> GetAllPaths(Graph bpmnGraph,
        TempExistNode startNode, TempExistNode endNode,
        TempExistNode[,] bpmnGrid)
    {
        var allPaths = new List<List<TempExistNode>>();

        var frameStack = new Stack<TempExistNode>();
        var pathStack = new Stack<List<TempExistNode>>();

        frameStack.Push(startNode);
        pathStack.Push(new List<TempExistNode> { startNode });

        // The start event anchors the layout in the top-left cell; every other placement is
        // relative to an already placed parent.
        bpmnGrid[0, 0] = startNode;

        // placedNodes keeps a node reached along several paths in the cell it got first.
        var placedNodes = new HashSet<TempExistNode> { startNode };
        var traversalSteps = 0;

        // Stops when the stack empties or either safety bound is hit; nodes not placed by then
        // keep whatever X and Y they already have.
        while (frameStack.Count > 0 && allPaths.Count < MaxEnumeratedPaths && traversalSteps < MaxTraversalSteps)
        {
            traversalSteps++;
            var currentNode = frameStack.Peek();
            frameStack.Pop();
            // Each stack entry carries its own copy of the path, so extending it here never alters
            // paths still waiting on the stack.
            var currentPath = new List<TempExistNode>(pathStack.Peek());
            pathStack.Pop();

            // Reaching the end event records the path but does not stop expansion; any successors
            // of the end node are still explored.
            if (currentNode == endNode)
            {
                allPaths.Add(currentPath);
            }

            // childIndex counts only the children of a branching node that get placed here, giving
            // them successive rows: first child in the parent's row, second one row down, and so
            // on.
            var childIndex = 0;
            foreach (var continueNode in bpmnGraph.AdjacentList[currentNode])
            {
                // Skipping nodes already on the path keeps paths simple, so cycles in the graph
                // cannot make the walk loop forever.
                if (!currentPath.Contains(continueNode))
                {
                    frameStack.Push(continueNode);
                    currentPath.Add(continueNode);
                    pathStack.Push(new List<TempExistNode>(currentPath));

                    if (!placedNodes.Contains(continueNode))
                    {
                        // x is the parent's row and y its column; the child always goes one column
                        // to the right, y + 1.
                        var positionFirstCurrentNode = GetNodeGridPosition(bpmnGrid, currentNode);
                        if (positionFirstCurrentNode.x >= 0 && positionFirstCurrentNode.y >= 0 &&
                            positionFirstCurrentNode.x <= bpmnGrid.GetLength(0) - 1 &&
                            positionFirstCurrentNode.y <= bpmnGrid.GetLength(1) - 1)
                        {
                            if (bpmnGraph.AdjacentList[currentNode].Count == 1)
                            {
                                // With a single successor, the successor goes in the next column
                                // of the parent's row, or the first free row of that column if
                                // that cell is taken.
                                bpmnGrid[FindFreeRow(bpmnGrid, positionFirstCurrentNode.x + childIndex, positionFirstCurrentNode.y + 1), positionFirstCurrentNode.y + 1] = continueNode;
                            }
                            else
                            {
                                // For a branching parent at row 0 with childIndex 1 in a 6-row
                                // grid, the child takes row 1 of the next column if that cell is
                                // empty. Otherwise the preferred row is mirrored from the bottom,
                                // 6 - 1 - 1 = 4, and FindFreeRow takes it or the first free row.
                                if (positionFirstCurrentNode.x + childIndex < bpmnGrid.GetLength(0) && bpmnGrid[positionFirstCurrentNode.x + childIndex, positionFirstCurrentNode.y + 1] == null) // assigns grid cells for iterated node
                                    bpmnGrid[positionFirstCurrentNode.x + childIndex, positionFirstCurrentNode.y + 1] = continueNode;
                                else
                                    bpmnGrid[FindFreeRow(bpmnGrid, bpmnGrid.GetLength(0) - 1 - (positionFirstCurrentNode.x + childIndex), positionFirstCurrentNode.y + 1), positionFirstCurrentNode.y + 1] = continueNode;

                                childIndex++;
                            }
                            placedNodes.Add(continueNode);
                        }
                    }
                    // Removing the child again leaves currentPath as the parent's path for the
                    // next sibling.
                    currentPath.Remove(continueNode);
                }
            }
        }

        // Sort by length descending.
        allPaths.Sort((a, b) => a.Count != b.Count ? (a.Count > b.Count ? -1 : 1) : 0);

        return allPaths;
    }
    /// <summary>
    /// Returns preferredRow when it lies in the grid and its cell in the column is empty, otherwise
    /// the topmost empty row of that column; if the column has no empty cell it returns
    /// preferredRow unchanged.
    /// </summary>
    private static int FindFreeRow(TempExistNode[,] bpmnGrid, int preferredRow, int column)
    {
        if (preferredRow >= 0 && preferredRow < bpmnGrid.GetLength(0) && bpmnGrid[preferredRow, column] == null)
            return preferredRow;
        for (int row = 0; row < bpmnGrid.GetLength(0); row++)
            if (bpmnGrid[row, column] == null)
                return row;
        return preferredRow;
    }
    /// <summary>
    /// Row-major scan for the cell holding this exact node. Despite the x/y names it returns (row,
    /// column), or (-1, -1) when the node was never placed; GetAllPaths places no children under
    /// such a parent.
    /// </summary>
    private static (int x, int y) GetNodeGridPosition(TempExistNode[,] bpmnGrid, TempExistNode node)
    {
        for (int i = 0; i < bpmnGrid.GetLength(0); i++)
        {
            for (int j = 0; j < bpmnGrid.GetLength(1); j++)
            {
                if (bpmnGrid[i, j] == node)
                {
                    return (i, j);
                }
            }
        }
        return (-1, -1);
    }

    /// <summary>
    /// Centres each placed node in its cell by moving its top-left corner half its size up and
    /// left: a node 100 wide in column 1 (centre X 285) gets X 235. Nodes absent from the grid keep
    /// their current X and Y. The change lands on CreatedNode, the same object LayoutBpmnDiagram
    /// later returns.
    /// </summary>
    private static void CalculateNewPositions(List<TempExistNode> nodes,
        TempExistNode[,] bpmnGrid,
        Coordinate[,] centerCoordsGrid)
    {
        Coordinate point1 = new Coordinate { X = 0, Y = 0 };

        TempExistNode target = null;
        int indexTarget = 0;
        for (int i = 0; i < bpmnGrid.GetLength(0); i++)
        {
            for (int j = 0; j < bpmnGrid.GetLength(1); j++)
            {
                target = bpmnGrid[i, j];
                if (target != null)
                {
                    point1.X = centerCoordsGrid[i, j].X - target.CreatedNode.Width / 2;
                    point1.Y = centerCoordsGrid[i, j].Y - target.CreatedNode.Height / 2;

                    indexTarget = nodes.IndexOf(target);

                    nodes[indexTarget].CreatedNode.X = point1.X;
                    nodes[indexTarget].CreatedNode.Y = point1.Y;
                }
            }
        }
    }

    /// <summary>
    /// Reports whether any cell strictly between the two columns is occupied in either the source
    /// row or the target row; end columns are not checked, so adjacent columns always give false.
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
    private static void RehandleEdgesGraph(List<TempExistNode> nodes, List<TempExistConnector> connectors, List<CompiledMapNode> compiledNodes, List<CompiledMapConnector> compiledConnectors, TempExistNode[,] bpmnGrid)
    {
    }
    /// <summary>
    /// The sort reorders the caller's list in place, so the returned nodes, and the diagram's
    /// children, end up in left-to-right order.
    /// </summary>
    private static void ResizeDiagramLength(List<CompiledMapNode> compiledNodes, TempExistNode[,] bpmnGrid)
    {
        compiledNodes.Sort((a, b) =>
        {
            if (a.X != b.X)
                return a.X > b.X ? 1 : -1;
            else
                return 0;
        });

        // sourceCenter holds the previous node's centre from before it moved, so nodes that shared
        // a grid column, and hence a centre X, still match after the first of them has shifted.
        double sourceCenter = compiledNodes.Count > 0 ? compiledNodes[0].X + compiledNodes[0].Width / 2 : 0;
        double sourceShift = 0;
        for (int i = 0; i <= compiledNodes.Count - 2; i++)
        {
            var sourceNode = compiledNodes[i];
            double nextCenter = compiledNodes[i + 1].X + compiledNodes[i + 1].Width / 2;
            double nextOriginalX = compiledNodes[i + 1].X;
            // Only narrows gaps, and only between neighbours in X order, which may lie in
            // different rows. Overlapping nodes are left alone; stacked nodes of one column move
            // by the same amount. A node at X 10, 36
            // wide, followed by one at X 235 pulls that one to 10 + 36 + 35 = 81. Each step
            // compares against the already moved predecessor.
            if (nextCenter == sourceCenter)
            {
                compiledNodes[i + 1].X += sourceShift;
            }
            else if (compiledNodes[i + 1].X - (sourceNode.X + sourceNode.Width) > 35)
            {
                compiledNodes[i + 1].X = sourceNode.X + sourceNode.Width + 35;
            }
            // Records how far this node moved, so a following node with the same original centre
            // moves by the same amount.
            sourceShift = compiledNodes[i + 1].X - nextOriginalX;
            sourceCenter = nextCenter;
        }
    }

    /// <summary>
    /// Steps run in a fixed order. Edges are sorted before the graph is built because that order
    /// becomes each node's successor order. Grid cells are assigned before pixel positions, and gap
    /// closing comes last because it works on the pixel X values.
    /// </summary>
    private static (List<CompiledMapNode>, List<CompiledMapConnector>) LayoutBpmnDiagram(List<TempExistNode> nodes, List<TempExistConnector> connectors)
    {
        SortEdges(nodes, connectors);
        // A square grid of side nodes.Count has room for every node in a single row or column.
        var bpmnGrid = new TempExistNode[nodes.Count, nodes.Count];
        for (int i = 0; i < nodes.Count; i++)
            for (int j = 0; j < nodes.Count; j++)
                bpmnGrid[i, j] = null;

        var centerCoordsGrid = CreateCenterCoordsGrid(nodes.Count, nodes.Count);

        var bpmnGraph = new Graph(nodes.Count);
        foreach (var node in nodes)
            bpmnGraph.AddNode(node);
        for (int i = 0; i < connectors.Count; i++)
        {
            // Edges whose endpoints are not in the node list stay out of the graph but still
            // become connectors below.
            var startNode = nodes.Find(node => node.CreatedNode.Id == connectors[i].FromId);
            var endNode = nodes.Find(node => node.CreatedNode.Id == connectors[i].ToId);
            if (startNode != null && endNode != null)
                bpmnGraph.AddEdge(startNode, endNode);
        }

        // Start and end events are found by type, taking the first of each.
        var startNodeGraph = nodes.Find(node => node.CreatedNode.Type == "start_event_none");
        var endNodeGraph = nodes.Find(node => node.CreatedNode.Type == "end_event_none");
        // Fills bpmnGrid as it walks; the cells it sets drive CalculateNewPositions.
        GetAllPaths(bpmnGraph, startNodeGraph, endNodeGraph, bpmnGrid);

        CalculateNewPositions(nodes, bpmnGrid, centerCoordsGrid);

        List<CompiledMapNode> compiledNodes = new();
        List<CompiledMapConnector> compiledConnectors = new();
        foreach (var node in nodes)
        {
            compiledNodes.Add(node.CreatedNode);
        }
        foreach (var edge in connectors)
        {
            // Each connector runs from its source node to its target with a line start marker and
            // a closed arrow end; waypoints are taken from the temporary connector as they are.
            CompiledMapConnector CompiledMapConnector = new()
            {
                Id = edge.Id,
                BeginNodeId = edge.FromId,
                EndNodeId = edge.ToId,
                BeginNodePointIndex = 4,
                EndNodePointIndex = 7,
                MarkerStart = "line",
                MarkerEnd = "arrowclosed",
                Waypoints = edge.Waypoints
            };
            compiledConnectors.Add(CompiledMapConnector);
        }

        RehandleEdgesGraph(nodes, connectors, compiledNodes, compiledConnectors, bpmnGrid);

        // Close horizontal gaps wider than 35 between neighbouring nodes
        ResizeDiagramLength(compiledNodes, bpmnGrid);

        return (compiledNodes, compiledConnectors);
    }
    /// <summary>
    /// The only output is the returned root, with laid-out nodes in Children and connectors in
    /// Connectors. Process nodes named exactly like startNodeLabel or endNodeLabel get no task.
    /// Edges naming them attach to the start or end event instead, since those events carry the
    /// labels as their Text.
    /// </summary>
    public static CompiledMap Compile(
    string rootName,
    Guid? projectId,
    ProcessGraph processGraph,
    bool disableConnections,
    NotationElementIds notationElementIds,
    BpmnDiagramNodeTemplates bpmnDiagramNodeTemplates,
    string startNodeLabel,
    string endNodeLabel)

    {
        var root = CreateRootNode(rootName, projectId, notationElementIds);
        var nodes = new List<TempExistNode>();
        var connectors = new List<TempExistConnector>();
        var nodesAmount = processGraph.Nodes.Count;
        var edgesAmount = processGraph.Edges.Count;

        // A process with no nodes yields the bare root, even if it lists edges.
        if (nodesAmount == 0)
        {
            return root;
        }

        var startNode = CreateStartNode(
            startNodeLabel,
            notationElementIds,
            bpmnDiagramNodeTemplates.StartNodeTemplate);

        var endNode = CreateEndNode(
            endNodeLabel,
            notationElementIds,
            bpmnDiagramNodeTemplates.EndNodeTemplate);

        nodes.Add(startNode);

        // For steps "Start", "A", "End" with labels "Start" and "End", nodes becomes start event,
        // task A, end event; this list order matters because SortEdges measures spans by list
        // index.
        for (var i = 0; i < nodesAmount; i++)
        {
            if (processGraph.Nodes[i].Name != startNodeLabel && processGraph.Nodes[i].Name != endNodeLabel)
            {
                var taskNode = CreateTaskNode(processGraph.Nodes[i].Name,
                    notationElementIds,
                    bpmnDiagramNodeTemplates.TaskNodeTemplate);

                nodes.Add(taskNode);
            }
        }

        nodes.Add(endNode);
        // Filter out loop edges (same source and target)
        var filteredEdges = processGraph.Edges.Where(edge => edge.Source != edge.Target).ToList();
        edgesAmount = filteredEdges.Count;

        for (var i = 0; i < edgesAmount; i++)
        {
            // Endpoints are found by label text, first match wins.
            var sourceNode = nodes.Find(node => node.CreatedNode.Text == filteredEdges[i].Source);
            var targetNode = nodes.Find(node => node.CreatedNode.Text == filteredEdges[i].Target);
            var connector = CreateConnector(sourceNode, targetNode);
            connectors.Add(connector);
        }

        // Both maps are built from the connectors as they stand before any gateway exists, one
        // entry per node, so later rewiring doesn't change which edges a node counts as its own.
        var outConnectorsForOutGateway = new Dictionary<Guid, List<TempExistConnector>>();
        var inConnectorsForInGateway = new Dictionary<Guid, List<TempExistConnector>>();

        foreach (var node in nodes)
        {
            outConnectorsForOutGateway.Add(node.CreatedNode.Id, connectors.Where(edge => edge.FromId == node.CreatedNode.Id).ToList());
            inConnectorsForInGateway.Add(node.CreatedNode.Id, connectors.Where(edge => edge.ToId == node.CreatedNode.Id).ToList());
        }

        // Iterating a copy lets gateways be inserted into nodes during the loop; the inserted
        // gateways themselves are never visited.
        var loopedNodesArrayCopy = new List<TempExistNode>(nodes);

        foreach (var node in loopedNodesArrayCopy)
        {
            // A node with edges A→B and A→C gets an out gateway right after it in nodes, a new
            // connector A→gateway, and both edges rewired to gateway→B and gateway→C.
            if (outConnectorsForOutGateway.ContainsKey(node.CreatedNode.Id) && outConnectorsForOutGateway[node.CreatedNode.Id].Count > 1)
            {
                var outGatewayNode = CreateGateway("out_", notationElementIds, bpmnDiagramNodeTemplates.GatewayNodeTemplate);
                var nodeIndex = nodes.IndexOf(node);

                nodes.Insert(nodeIndex + 1, outGatewayNode);
                // The new connector goes just after the first connector that enters the node, or
                // at the front when none does.
                var origConnector = connectors.Find(edge => edge.ToId == node.CreatedNode.Id);
                var newConnector = CreateConnector(node, outGatewayNode);

                if (origConnector != null)
                    connectors.Insert(connectors.IndexOf(origConnector) + 1, newConnector);
                else
                    connectors.Insert(0, newConnector);

                foreach (var edge in outConnectorsForOutGateway[node.CreatedNode.Id])
                {
                    var indexToChange = connectors.IndexOf(edge);
                    connectors[indexToChange].From = outGatewayNode.CreatedNode;
                    connectors[indexToChange].FromId = outGatewayNode.CreatedNode.Id;
                }
            }


            // Mirror case: several incoming edges get an in gateway inserted before the node, a
            // connector gateway→node, and every incoming edge retargeted to the gateway. When a
            // node also has an out gateway, the result in nodes is in gateway, node, out gateway.
            if (inConnectorsForInGateway.ContainsKey(node.CreatedNode.Id) && inConnectorsForInGateway[node.CreatedNode.Id].Count > 1)
            {
                var inGatewayNode = CreateGateway("in_", notationElementIds, bpmnDiagramNodeTemplates.GatewayNodeTemplate);
                var nodeIndex = nodes.IndexOf(node);

                nodes.Insert(nodeIndex, inGatewayNode);
                // Matches the first connector leaving the node, which for a node that just got an
                // out gateway is the node→gateway connector; the new one goes right before it, or
                // before the last connector when none is found.
                var origConnector = connectors.Find(edge => edge.From.Id == node.CreatedNode.Id);
                var newConnector = CreateConnector(inGatewayNode, node);

                if (origConnector != null)
                    connectors.Insert(connectors.IndexOf(origConnector), newConnector);
                else
                    connectors.Insert(connectors.Count - 1, newConnector);

                foreach (var edge in inConnectorsForInGateway[node.CreatedNode.Id])
                {
                    var indexToChange = connectors.IndexOf(edge);
                    connectors[indexToChange].To = inGatewayNode.CreatedNode;
                    connectors[indexToChange].ToId = inGatewayNode.CreatedNode.Id;
                }
            }
        }

        // Assign new coordinates to bpmn nodes
        var (nodesc, connectorsc) = LayoutBpmnDiagram(nodes, connectors);

        // Gateways are shown without text, so their generated labels are cleared here.
        foreach (var node in nodesc)
        {
            if (node.Type == "gateway_xor")
            {
                node.Text = "";
            }
            root.Children.Add(node);
        }

        // With disableConnections the diagram gets no connectors, although the connectors still
        // shaped the layout above.
        if (disableConnections)
        {
            root.Connectors = new List<CompiledMapConnector>();
        }
        else
        {
            foreach (var connector in connectorsc)
            {
                root.Connectors.Add(connector);
            }
        }

        return root;
    }


    /// <summary>
    /// Pixel point used for the centres of layout cells.
    /// </summary>
    private struct Coordinate
    {
        public double X;
        public double Y;
    }
    /// <summary>
    /// Directed adjacency lists keyed by node object; each list keeps successors in the order their
    /// edges were added.
    /// </summary>
    private class Graph
    {
        public Dictionary<TempExistNode, List<TempExistNode>> AdjacentList { get; set; }
        public int NodeAmount { get; set; }

        public Graph(int nodesAmount)
        {
            AdjacentList = new Dictionary<TempExistNode, List<TempExistNode>>();
            NodeAmount = nodesAmount;
        }

        /// <summary>
        /// Dictionary.Add throws if the same node is added twice.
        /// </summary>
        public void AddNode(TempExistNode node)
        {
            AdjacentList.Add(node, new List<TempExistNode>());
        }

        /// <summary>
        /// The source must already have been added, since the indexer throws for an unknown key;
        /// adding the same edge twice lists the target twice.
        /// </summary>
        public void AddEdge(TempExistNode source, TempExistNode target)
        {
            var adjList = AdjacentList[source];
            if (adjList == null)
                adjList = new List<TempExistNode>();
            adjList.Add(target);
            AdjacentList[source] = adjList;
        }

        /// <summary>
        /// Returns the stored list itself, so changes by the caller alter the graph.
        /// </summary>
        public List<TempExistNode> GetAdjacentNodes(TempExistNode node)
        {
            return AdjacentList[node] ?? new List<TempExistNode>();
        }
    }
}
