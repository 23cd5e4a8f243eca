/*
 * Immutable record pairing an integer property Id and string value with the cascade node values
 * selected for it and an optional title.
 */
using System.Collections.Generic;
using System.Diagnostics;
using WelveLia.Shared.Interfaces;

namespace WelveLia.InputModels;

/// <summary>
/// The debugger shows only property Id and value, not the nodes.
/// </summary>
[DebuggerDisplay("{PropertyId}, {Value}")]
public record CascadeCell(int PropertyId, string Value, IReadOnlyCollection<CascadeNodeValue> Nodes, string Title = null)
{
    public int PropertyId { get; init; } = PropertyId;
    public string Value { get; init; } = Value;
    public IReadOnlyCollection<CascadeNodeValue> Nodes { get; init; } = Nodes;
    public string Title { get; init; } = Title;
}
