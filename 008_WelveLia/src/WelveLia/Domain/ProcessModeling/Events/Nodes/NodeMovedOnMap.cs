/*
 * Event record for a node moved on the map, holding its new X and Y coordinates and an optional
 * group id.
 */
using System.Text.Json.Serialization;
using WelveLia.Domain.Common.Attributes;

namespace WelveLia.Domain.ProcessModeling.Events.Nodes;

[DomainEventType("NodeMovedOnMap")]
public sealed record NodeMovedOnMap : DomainEvent, IElementEvent
{
    public NodeMovedOnMap()
    {
    }

    /// <summary>
    /// System.Text.Json uses this constructor when deserializing.
    /// </summary>
    [JsonConstructor]
    public NodeMovedOnMap(Guid nodeId, double x, double y, Guid? groupId)
    {
        this.NodeId = nodeId;
        this.X = x;
        this.Y = y;
        this.GroupId = groupId;
    }

    public Guid NodeId { get; init; }
    public double X { get; init; }
    public double Y { get; init; }

    /// <summary>
    /// Unlike the init-only members, this can be reassigned after construction.
    /// </summary>
    public Guid? GroupId { get; set; }

    Guid IElementEvent.ElementId => NodeId;
}
