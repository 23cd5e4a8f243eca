/*
 * Positional record naming one connector and the single marker type to add to it.
 */
using WelveLia.Application.Commands.Map;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Application.Commands.Map.Connectors;

public sealed record AddMarkerToConnectorMapCommand(Guid ConnectorId, ConnectorMarkerType Marker) : BaseMapCommand;
