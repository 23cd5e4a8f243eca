using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Application.Commands.Map.Connectors;

/// <summary>
/// Command for removing a marker from a connector
/// </summary>
public sealed record RemoveMarkerFromConnectorMapCommand(
    Guid ConnectorId,
    ConnectorMarkerType Marker) : BaseMapCommand;
