namespace WelveLia.Application.Commands.Map.Connectors;

/// <summary>
/// Command for removing a connector from a map
/// </summary>
public sealed record RemoveConnectorMapCommand(Guid ConnectorId) : BaseMapCommand;
