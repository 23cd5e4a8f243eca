/*
 * Identifies which part of a process map an activity event concerns.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Map;

public enum MapActivityEventSubject
{
    /// <summary>
    /// Later members are numbered implicitly from 1, so inserting one shifts all values after it.
    /// </summary>
    Map = 1,
    MapLinking,
    MapReferencing,
    Connector,
    ConnectorMarker,
    ConnectorProperty,
    ConnectorPlacement,
    ConnectorLabel,
    ConnectorStyle,
    ConnectorReconnect,
    ConnectorType,
    Node,
    NodeMarker,
    NodeProperty,
    NodeLabel,
    NodePlacement,
    NodeSize,
    NodeStyle,
    NodeType,
    Callout,
    CalloutProperty,
    CalloutPlacement,
    CalloutSize,
    CalloutStyle,
    CalloutValue
}
