using WelveLia.Shared.Enums;

namespace WelveLia.Application.Commands.Map.Connectors;

/// <summary>
/// Command for changing the routing type of a connector
/// </summary>
public sealed record ChangeConnectorTypeMapCommand(
    Guid ConnectorId,
    ConnectionType NewConnectorType) : BaseMapCommand;
