/*
 * Lightweight node and connector records that the inheritance code works with;
 * PoolInheritanceStrategy follows GroupId from node to node to find enclosing parents.
 */
using System;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Shared.Helpers;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Services.ProcessModeling.Map.Inheritance;
internal sealed class InheritanceDtos
{
    /// <summary>
    /// GroupId names the containing node; a null GroupId ends the parent walk.
    /// </summary>
    internal sealed record MapNodeDto(Guid Id, Guid? GroupId, string Type, Guid? ReferencedMapId = null);

    internal sealed record MapConnectorDto(Guid Id, Guid SourceId, Guid TargetId,
                             WelveLia.Shared.Enums.ConnectionType? ConnectionType, string LineStyle,
                             string MarkerEnd, string MarkerStart);
}
