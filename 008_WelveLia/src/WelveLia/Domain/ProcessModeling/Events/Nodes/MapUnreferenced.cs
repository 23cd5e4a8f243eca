using WelveLia.Domain.Common.Attributes;
using WelveLia.Shared;

namespace WelveLia.Domain.ProcessModeling.Events.Nodes;

/// <summary>
/// Published when the referenced map is detached from a node.
/// </summary>
[DomainEventType("MapUnreferenced")]
public record MapUnreferenced(Guid NodeId) : DomainEvent, IElementEvent { Guid IElementEvent.ElementId => NodeId; }
