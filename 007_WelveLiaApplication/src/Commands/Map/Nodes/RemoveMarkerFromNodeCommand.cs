using WelveLia.Shared.Constants;

namespace WelveLia.Application.Commands.Map.Nodes;

/// <summary>
/// Removes a marker from a node.
/// </summary>
public sealed record RemoveMarkerFromNodeCommand(
    Guid NodeId,
    NotationElementMarkerType Marker) : BaseMapCommand;
