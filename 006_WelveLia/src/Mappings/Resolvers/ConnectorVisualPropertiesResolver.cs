using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Domain.ProcessModeling.Events.Connectors;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Helpers;

namespace WelveLia.Mappings.Resolvers;

public static class ConnectorVisualPropertiesResolver
{
	// VisualProperties в сосотоянии не сохраняется, так как во
	// внутренней модели они не нужны, они нужны лишь для отображения в UI,
	// и вычисляются по типу коннектора, в котором они автоматически сохранятеся.
	// Таким образом, при маппинге в состояние мы игнорирвоали VisualProperties,
	// а тут добавляем обратно, с помощью мапстера.
	
	public static string GetMarkerStart(ConnectionType type)
		=> ConnectionTypeToMarkersResolver.GetVisualPropertiesFromConnectionType(type).MarkerStart;

	public static string GetMarkerEnd(ConnectionType type)
		=> ConnectionTypeToMarkersResolver.GetVisualPropertiesFromConnectionType(type).MarkerEnd;

	public static string GetLineStyle(ConnectionType type)
		=> ConnectionTypeToMarkersResolver.GetVisualPropertiesFromConnectionType(type).LineStyle;

	/// <summary>
	/// A non-empty stored EdgeType overrides the type default; a null Style or empty EdgeType falls
	/// back.
	/// </summary>
	public static string GetEdgeType(ConnectorState src)
		=> string.IsNullOrEmpty(src.Style?.EdgeType)
			? ConnectionTypeToMarkersResolver.GetVisualPropertiesFromConnectionType(src.Type).EdgeType
			: src.Style.EdgeType;

	/// <summary>
	/// Uses only the connection type; no stored style is consulted.
	/// </summary>
	public static string GetEdgeType(ConnectorAddedToMap src)
		=> ConnectionTypeToMarkersResolver.GetVisualPropertiesFromConnectionType(src.Type).EdgeType;

	/// <summary>
	/// Message markers take precedence over the type default; InitiatingMessage wins when both
	/// message markers are present.
	/// </summary>
	public static string GetMarkerMiddle(ConnectorState src)
	{
		// Null Markers counts as empty.
		var markers = src.Markers ?? [];
		if (markers.Contains(ConnectorMarkerType.InitiatingMessage))
			return "messageInitiating";
		if (markers.Contains(ConnectorMarkerType.ReplyMessage))
			return "messageReply";
		return ConnectionTypeToMarkersResolver.GetVisualPropertiesFromConnectionType(src.Type).MarkerMiddle;
	}

	/// <summary>
	/// Markers are not considered here; only the connection type decides.
	/// </summary>
	public static string GetMarkerMiddle(ConnectorAddedToMap src)
		=> ConnectionTypeToMarkersResolver.GetVisualPropertiesFromConnectionType(src.Type).MarkerMiddle;
}
