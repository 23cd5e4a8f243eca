/*
 * Raised when a connector ID is absent from a map; the base class keeps the map ID.
 */
namespace WelveLia.Domain.ProcessModeling.Exceptions;

public class ConnectorNotFoundException(Guid mapId, Guid connectorId)
    : MapDomainException(mapId, $"Connector with ID '{connectorId}' was not found in map '{mapId}'.")
{
    public Guid ConnectorId { get; } = connectorId;
}
