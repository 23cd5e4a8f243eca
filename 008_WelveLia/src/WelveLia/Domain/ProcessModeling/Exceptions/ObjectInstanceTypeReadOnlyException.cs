namespace WelveLia.Domain.ProcessModeling.Exceptions;

/// <summary>
/// Thrown when attempting to update the type of an object instance node.
/// Object type is immutable once set and cannot be changed.
/// </summary>
public class ObjectInstanceTypeReadOnlyException(Guid mapId, Guid nodeId)
   : MapDomainException(mapId, $"Node '{nodeId}' in map '{mapId}' is an object instance and its type cannot be changed.")
{
    /// <summary>
    /// As with the label exception, the requested new type is not recorded anywhere.
    /// </summary>
    public Guid NodeId { get; } = nodeId;
}
