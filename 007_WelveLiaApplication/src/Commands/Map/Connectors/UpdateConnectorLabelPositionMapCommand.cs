namespace WelveLia.Application.Commands.Map.Connectors;

/// <summary>
/// Command for updating a connector's label position
/// </summary>
public sealed record UpdateConnectorLabelPositionMapCommand(
    Guid ConnectorId,
    double LabelPosition) : BaseMapCommand;
