/*
 * Raised for a duplicate connector ID within a map; the base class keeps the map ID.
 */
namespace WelveLia.Domain.ProcessModeling.Exceptions;

public class ConnectorAlreadyExistsException(Guid mapId, Guid connectorId)
    : MapDomainException(mapId, $"Connector with ID '{connectorId}' already exists in map '{mapId}'.")
{
    public Guid ConnectorId { get; } = connectorId;
}
