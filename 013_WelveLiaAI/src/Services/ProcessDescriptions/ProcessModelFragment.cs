/*
 * Immutable records describing one slice of a process model: facts with optional element ids,
 * supporting nodes and connectors, focus ids, and optional per-node component numbers.
 */
using System;
using System.Collections.Generic;
using WelveLia.Application.DTOs.ProcessModeling.Snapshots;

namespace WelveLia.AI.Services.ProcessDescriptions;

/// <summary>
/// ElementId may be null, so a fact need not point at an element.
/// </summary>
public sealed record ProcessModelFact(
    string Id,
    string Kind,
    Guid? ElementId,
    object Value
);

public sealed record ProcessModelFragment(
    string Title,
    IReadOnlyList<ProcessModelFact> Facts,
    IReadOnlyList<ProcessModelNode> SupportingNodes,
    IReadOnlyList<ProcessModelConnector> SupportingConnectors,
    IReadOnlyList<Guid> FocusNodeIds,
    IReadOnlyList<Guid> FocusConnectorIds
)
{
    /// <summary>
    /// Stays zero unless set in an object initializer or with-expression.
    /// </summary>
    public int ComponentCount { get; init; }

    /// <summary>
    /// Per-node connectivity metadata. Optional; empty unless set.
    /// </summary>
    public IReadOnlyList<NodeConnectivity> Connectivity { get; init; } = Array.Empty<NodeConnectivity>();
}

public sealed record NodeConnectivity(Guid NodeId, int Component);
