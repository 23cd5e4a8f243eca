/*
 * Reports a node ID rejected for being Guid.Empty, as its message states.
 */
namespace WelveLia.Domain.ProcessModeling.Exceptions;

public class InvalidNodeIdException(Guid mapId, Guid nodeId)
    : MapDomainException(mapId, $"Invalid Node ID '{nodeId}' provided for map '{mapId}'. ID cannot be Guid.Empty.");
