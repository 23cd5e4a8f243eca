/*
 * Describes one map connector that links a source node to a target node by Guid, with a label and
 * marker strings that default to empty.
 */
using System;

namespace WelveLia.Application.DTOs.ProcessModeling.Map;

public record MapBaseConnectorDto
{
    public Guid Id { get; init; }
    public string Label { get; init; } = string.Empty;
    public Guid Source { get; init; }
    public Guid Target { get; init; }
    public string MarkerStart { get; init; } = string.Empty;
    public string MarkerEnd { get; init; } = string.Empty;
}
