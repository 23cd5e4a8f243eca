using WelveLia.VisioTools.MapNotations;

namespace WelveLia.BusinessStudioTools.Import.Bpmn;

/// <summary>
/// Provides a mapping implementation that translates Visio element names to their corresponding BPMN equivalents.
/// </summary>
/// <remarks>This class is designed to facilitate the conversion of Visio diagram element names to BPMN (Business Process Model and Notation) standards. The mapping is case-insensitive.</remarks>
internal sealed partial class BsMapVisioToBpmn : IMapVisioNotation
{
    /// <summary>
    /// Keys repeat the shape names in BsBpmnConstants.Elements as literals, so a rename there must
    /// be repeated here. A duplicate key, including one differing only in case, makes type
    /// initialization throw. The result depends on the shape name alone, so every BPMN Event maps
    /// to start_event_none.
    /// </summary>
    private static readonly Dictionary<string, string> StencilMappings =
        new(StringComparer.OrdinalIgnoreCase)
        {
            {"BPMN Action", "task"},
            {"BPMN Event", "start_event_none"},
            {"BPMN Gateway", "gateway_xor"},
            {"BPMN Data Object", "dataObject"},
            {"BPMN Database", "dataStorage"},
            {"BPMN Collapsed Pool", "sub_process_collapsed"},
            {"CFF Container", "horizontalRoad"},
            {"Swimlane", "horizontalRoad"},
            {"Swimlane (vertical)", "verticalRoad"},
            {"Annotation", "input"},
            {"Dynamic connector", "Default"}
        };
}
