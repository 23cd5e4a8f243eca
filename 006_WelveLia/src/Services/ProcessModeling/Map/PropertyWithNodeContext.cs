using System;
using WelveLia.Domain.ProcessModeling.Aggregates;

namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Property state with its node context for map computations.
/// </summary>
public sealed record PropertyWithNodeContext
{
    /// <summary>
    /// All three members are required and init-only, so callers set them at construction.
    /// </summary>
    public required Guid NodeId { get; init; }
    public required string NodeType { get; init; }
    public required NodePropertyState Property { get; init; }
}
