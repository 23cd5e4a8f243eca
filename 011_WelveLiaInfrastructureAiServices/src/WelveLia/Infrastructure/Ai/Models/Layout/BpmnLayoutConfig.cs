/*
 * Holds mutable layout settings: grid and spacing sizes, optimisation flags, and the weights that
 * LayoutGraph.ComputeObjectiveFunction multiplies by the crossing, bend and length totals.
 */
namespace WelveLia.Infrastructure.Ai.Models.Layout;

public class BpmnLayoutConfig
{
    public int GridSize { get; set; } = 8;
    public int NodeHorizontalSpacing { get; set; } = 64;
    public int NodeVerticalSpacing { get; set;} = 80;
    public float PoolPadding { get; set; } = 24.0f; // 3x Grid
    public int LaneHeaderHeight { get; set; } = 32;
    
    public int EdgeBendRadius { get; set; } = 8;

    /// <summary>
    /// Neither property has an initializer, so RequireVerifiedLayout defaults to false and
    /// FlowDirection to LeftToRight.
    /// </summary>
    public bool RequireVerifiedLayout { get; set; }
    public FlowDirection FlowDirection { get; set; }

    // Параметры принятия решений
    public bool MinimizeCrossings { get; set; } = true;
    public bool MinimizeBends { get; set; } = true;
    public bool EnableSymmetry { get; set; } = true;

    public float WeightCrossings { get; set; } = 10.0f;
    public float WeightBends { get; set; } = 2.0f;
    public float WeightLength { get; set; } = 1.0f;
    public float WeightAsymmetry { get; set; } = 0.5f;

    public int MaxOrderingIterations { get; set; } = 24;
}
