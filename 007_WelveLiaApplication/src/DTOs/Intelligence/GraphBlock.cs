namespace WelveLia.Application.DTOs.Intelligence;

/// <summary>
/// A/graph block referencing a bounded graph DTO with display configuration.
/// Maps to the <c>a2-graph</c> markdown code fence language.
/// The graph itself is reconstructed from the context DTO on the frontend — not embedded.
/// </summary>
public sealed record GraphBlock : AiBlock
{
    /// <summary>Opaque context ID for fetching the graph DTO via /a2/context/{contextId}.</summary>
    public required string ContextId { get; init; }

    /// <summary>Graph type: process_flow, comparison_graph, task_network, uncertainty_graph.</summary>
    public required string GraphType { get; init; }

    /// <summary>Graph title for display.</summary>
    public string? Title { get; init; }

    /// <summary>Display configuration (coverage, highlights, colors, layout).</summary>
    public required GraphDisplayConfig Config { get; init; }
}

/// <summary>
/// Display configuration for graph rendering. Controls what the frontend renders.
/// </summary>
public sealed record GraphDisplayConfig
{
    /// <summary>Node coverage percent 0–100. 100 = all nodes, 80 = top-80% by frequency.</summary>
    public int NodeCoverage { get; init; } = 100;

    /// <summary>Edge coverage percent 0–100.</summary>
    public int EdgeCoverage { get; init; } = 100;

    /// <summary>Node IDs to highlight in a distinct color.</summary>
    public IReadOnlyList<string>? HighlightNodes { get; init; }

    /// <summary>Ordered edge keys forming a highlighted path, e.g. ["A→B", "B→C"].</summary>
    public IReadOnlyList<string>? HighlightPath { get; init; }

    /// <summary>Node coloring metric: frequency, performance.</summary>
    public string ColorBy { get; init; } = "frequency";

    /// <summary>Preferred graph layout: dagre-tb, dagre-lr, force.</summary>
    public string Layout { get; init; } = "dagre-tb";
}
