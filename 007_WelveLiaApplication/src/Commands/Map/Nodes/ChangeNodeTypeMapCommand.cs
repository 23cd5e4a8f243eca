/*
 * Names a node and the type it should take; MinLength marks an empty type name as invalid.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Application.Commands.Map.Nodes;

/// <summary>
/// Changes a node's type.
/// </summary>
public sealed record ChangeNodeTypeMapCommand : BaseMapCommand
{
    public required Guid NodeId { get; init; }

    [MinLength(1)]
    public required string NewNodeType { get; init; }
}
