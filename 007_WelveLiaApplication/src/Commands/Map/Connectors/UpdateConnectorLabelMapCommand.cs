namespace WelveLia.Application.Commands.Map.Connectors;

/// <summary>
/// Command for updating a connector's label
/// </summary>
public sealed record UpdateConnectorLabelMapCommand(
    Guid ConnectorId,
    string? Label) : BaseMapCommand;
