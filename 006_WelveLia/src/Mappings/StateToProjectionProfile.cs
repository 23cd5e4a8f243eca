/*
 * Registers Mapster conversions from a process map's element states, and from its element-added
 * events, to the canvas DTOs. State types go straight to each DTO's FromDomain; each added event
 * is first rebuilt as a new state object, then sent through the same FromDomain, so both paths
 * yield one DTO form.
 */
using Mapster;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Domain.ProcessModeling.Events.Callouts;
using WelveLia.Domain.ProcessModeling.Events.Connectors;
using WelveLia.Domain.ProcessModeling.Events.Nodes;

namespace WelveLia.Mappings;

public partial class StateToProjectionProfile : IRegister
{
    /// <summary>
    /// Holds no state; all configuration happens in Register.
    /// </summary>
    public StateToProjectionProfile()
    {
    }

    /// <summary>
    /// The canvas projection holds the elements as the aggregate's state holds them, in the DTOs' own
    /// form (their visual properties come back from the types); an added element starts as the
    /// aggregate starts it.
    /// </summary>
    public void Register(TypeAdapterConfig config)
    {
        config.NewConfig<NodeState, MapNodeDto>().MapWith(s => MapNodeDto.FromDomain(s));
        config.NewConfig<ConnectorState, MapConnectorDto>().MapWith(s => MapConnectorDto.FromDomain(s));
        config.NewConfig<CalloutState, MapCalloutDto>().MapWith(s => MapCalloutDto.FromDomain(s));
        // A new node starts with an empty property list and the style built by StyleOf; label
        // placement goes in both as a state argument and inside that style.
        config.NewConfig<NodeAddedToMap, MapNodeDto>().MapWith(e => MapNodeDto.FromDomain(new NodeState(e.NodeId, e.X, e.Y, e.Type, e.Width, e.Height,
            e.Markers, e.NestedMapId, e.ReferencedMapId, StyleOf(e), new List<NodePropertyState>(), e.GroupId, e.Label, e.LabelPlacement,
            e.ObjectSourceDataSetId, e.ObjectSourceRowKey)));
        // The event carries no style, markers or waypoints, so the state gets a default
        // ConnectorStyle and empty lists, and its last argument is null.
        config.NewConfig<ConnectorAddedToMap, MapConnectorDto>().MapWith(e => MapConnectorDto.FromDomain(new ConnectorState(e.ConnectorId,
            e.FromNodeId, e.ToNodeId, e.Type, e.SourceAnchor, e.TargetAnchor, new ConnectorStyle(), new List<ConnectorMarkerType>(),
            new List<ConnectorWaypoint>(), e.Label, null)));
        // Template ids are copied into a new list so the state does not share the event's list; a
        // null list stays null.
        config.NewConfig<CalloutAddedToMap, MapCalloutDto>().MapWith(e => MapCalloutDto.FromDomain(new CalloutState(e.CalloutId, e.NodeId,
            e.X, e.Y, e.Width, e.Height, e.Value, e.GroupId, e.ShowNumber, e.ShowName, e.ShowTime,
            e.PropertyTemplateIds != null ? new List<int>(e.PropertyTemplateIds) : null, e.TextColor, e.FontSize, e.FontBold, e.FontItalic,
            e.FontUnderline, e.FontStrikethrough)));
    }

    // The event's style fields, missing ones at the style's defaults (as the aggregate fills them).
    private static NodeStyle StyleOf(NodeAddedToMap e)
    {
        // Serves only as the source of fallbacks: a null FontSize on the event, for example, takes
        // d.FontSize.
        var d = new NodeStyle();
        // LabelPlacement is taken from the event as it is, with no fallback.
        return new NodeStyle
        {
            TextColor = e.TextColor ?? d.TextColor, FillColor = e.FillColor ?? d.FillColor, BorderDashed = e.BorderDashed ?? d.BorderDashed,
            BorderColor = e.BorderColor ?? d.BorderColor, FontSize = e.FontSize ?? d.FontSize, FontBold = e.FontBold ?? d.FontBold,
            FontItalic = e.FontItalic ?? d.FontItalic, FontUnderline = e.FontUnderline ?? d.FontUnderline,
            FontStrikethrough = e.FontStrikethrough ?? d.FontStrikethrough, LabelPlacement = e.LabelPlacement,
        };
    }
}
