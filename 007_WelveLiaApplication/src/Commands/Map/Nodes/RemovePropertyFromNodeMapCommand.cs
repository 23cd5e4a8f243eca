namespace WelveLia.Application.Commands.Map.Nodes;

/// <summary>
/// Removes a property from a node.
/// </summary>
[Obsolete("Use UpdatePropertyValueToNodeMapCommand with upsert pattern instead. Kept for import/migration compatibility.")]
public sealed record RemovePropertyFromNodeMapCommand(
    Guid NodeId,
    Guid PropertyId) : BaseMapCommand;
