namespace WelveLia.Application.Commands.Map.Nodes;

/// <summary>
/// Removes a property from a connector.
/// </summary>
[Obsolete("Use UpdatePropertyValueToConnectorMapCommand with upsert pattern instead. Kept for import/migration compatibility.")]
public sealed record RemovePropertyFromConnectorMapCommand(
    Guid ConnectorId,
    Guid PropertyId) : BaseMapCommand;
