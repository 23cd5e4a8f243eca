using WelveLia.Domain.Common.Attributes;
using WelveLia.Shared;

namespace WelveLia.Domain.ProcessModeling.Events.Nodes;

/// <summary>
/// Published when a map is attached as the referenced map of a node.
/// </summary>
[DomainEventType("MapReferenced")]
public record MapReferenced(
    Guid NodeId,
    Guid SourceMapId) : DomainEvent, IElementEvent { Guid IElementEvent.ElementId => NodeId; }
