/*
 * Places every node of a layered graph in two dimensions: layers are laid out one after another
 * along the flow axis, nodes within a layer are stacked across it, then the graph is shifted to
 * the origin and rounded to a grid. For LeftToRight the layer position goes into X and the
 * stacking position into Y; otherwise the roles swap. The phases overwrite the same coordinates in
 * a fixed order, so grid snapping comes last.
 */
using System.Collections.Generic;
using System.Linq;

namespace WelveLia.Infrastructure.Ai.Services.Layout.Sugiyama;

using WelveLia.Infrastructure.Ai.Models.Layout;

public class CoordinateAssignment
{
    public void AssignCoordinates(LayoutGraph graph)
    {
        if (graph.Layers.Count == 0)
            return;

        // Phase 1: Assign base positions for each layer
        AssignLayerPositions(graph);

        // Phase 2: Assign node positions within layers
        AssignNodePositionsWithinLayers(graph);

        // Phase 3: Normalize coordinates (ensure no negative positions)
        NormalizeCoordinates(graph);

        // Phase 4: Snap to grid
        SnapToGrid(graph);
    }

    private void AssignLayerPositions(LayoutGraph graph)
    {
        var config = graph.Config;
        float currentPosition = config.PoolPadding;

        foreach (var layer in graph.Layers)
        {
            layer.Position = currentPosition;

            // Set position for all nodes in this layer
            foreach (var node in layer.Nodes)
            {
                if (config.FlowDirection == FlowDirection.LeftToRight)
                    node.X = currentPosition;
                else
                    node.Y = currentPosition;
            }

            float layerDimension = config.FlowDirection == FlowDirection.LeftToRight
                ? layer.Width
                : layer.Height;

            // Layers advance by their own width or height plus NodeVerticalSpacing; padding 20,
            // layer widths 100 and 80 and spacing 50 put layers at 20, 170 and 300.
            currentPosition += layerDimension + config.NodeVerticalSpacing;
        }
    }

    private void AssignNodePositionsWithinLayers(LayoutGraph graph)
    {
        var config = graph.Config;

        foreach (var layer in graph.Layers)
        {
            if (layer.Nodes.Count == 0)
                continue;

            // Calculate total needed space for layer
            var nodeCenterCoords = new List<(LayoutNode node, float center, float size)>();
            // Stacking restarts at PoolPadding in every layer; padding 20, heights 40 and 60 and
            // spacing 30 give positions 20 and 90.
            float currentPosition = config.PoolPadding;

            foreach (var node in layer.Nodes)
            {
                float size = config.FlowDirection == FlowDirection.LeftToRight
                    ? node.Height
                    : node.Width;

                // Center node in its space
                float center = currentPosition + size / 2;

                nodeCenterCoords.Add((node, center, size));

                currentPosition += size + config.NodeHorizontalSpacing;
            }

            foreach (var (node, center, size) in nodeCenterCoords)
            {
                // Final position (top or left edge of node)
                float finalPosition = center - size / 2;

                if (config.FlowDirection == FlowDirection.LeftToRight)
                    node.Y = finalPosition;
                else
                    node.X = finalPosition;
            }

            // Optimize node positions within layer
            if (graph.Config.MinimizeBends)
            {
                // This runs right after the layer is stacked, so neighbors in earlier layers are
                // read at their final places and neighbors in later layers at whatever coordinates
                // they held before.
                OptimizeNodePositions(layer, graph);
            }
        }
    }

    private void OptimizeNodePositions(LayoutLayer layer, LayoutGraph graph)
    {
        var config = graph.Config;

        // Dummy nodes keep their stacked position.
        foreach (var node in layer.Nodes.Where(n => !n.IsDummy))
        {
            var connectedPositions = new List<double>();

            foreach (var edge in node.IncomingEdges.Where(e => !e.IsFeedback))
            {
                double pos = config.FlowDirection == FlowDirection.LeftToRight
                    ? edge.Source.Y
                    : edge.Source.X;
                connectedPositions.Add(pos);
            }

            foreach (var edge in node.OutgoingEdges.Where(e => !e.IsFeedback))
            {
                double pos = config.FlowDirection == FlowDirection.LeftToRight
                    ? edge.Target.Y
                    : edge.Target.X;
                connectedPositions.Add(pos);
            }

            // Mixed weighted positioning (fine-tuning for linear classic arrangement)
            if (connectedPositions.Count > 0)
            {
                double avgConnected = connectedPositions.Average();
                // The node keeps 70% of its own cross-axis position and takes 30% from the mean of
                // its neighbors; own 90 and neighbors averaging 20 give 69.
                float nodeWeight = 0.7f; // More weight to nodes for better spread

                double targetPos = (config.FlowDirection == FlowDirection.LeftToRight ? node.Y : node.X) * nodeWeight +
                                   avgConnected * (1 - nodeWeight);

                if (config.FlowDirection == FlowDirection.LeftToRight)
                    node.Y = targetPos;
                else
                    node.X = targetPos;
            }
        }
    }

    private void NormalizeCoordinates(LayoutGraph graph)
    {
        if (graph.Nodes.Count == 0)
            return;

        // Find the minimum coordinates
        double minX = graph.Nodes.Min(n => n.X);
        // Shifting by both minimums puts the smallest X and Y at 0, which also removes the
        // PoolPadding offset.
        double minY = graph.Nodes.Min(n => n.Y);

        // Shift all nodes so that the graph starts at origin
        foreach (var node in graph.Nodes)
        {
            node.X -= minX;
            node.Y -= minY;
        }
    }

    private void SnapToGrid(LayoutGraph graph)
    {
        int gridSize = graph.Config.GridSize;

        foreach (var node in graph.Nodes)
        {
            // Math.Round sends midpoints to the even value, so with grid 10 a value of 25 becomes
            // 20 and 35 becomes 40; GridSize must be greater than zero.
            node.X = (float)(Math.Round(node.X / gridSize) * gridSize);
            node.Y = (float)(Math.Round(node.Y / gridSize) * gridSize);
        }
    }
}
