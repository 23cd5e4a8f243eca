/*
 * Translates a lowercase Visio BPMN master name into the element or connector type name used by
 * the BPMN target notation.
 */
using WelveLia.Shared.Constants;
using WelveLia.VisioTools.VisioConstants.Notations;
using WelveLia.VisioTools.Helpers;
using WelveLia.VisioTools.MapNotations;

namespace WelveLia.VisioTools.MapNotations.DefaultBmpnNotation
{
    public sealed class MapVisioToBpmn : IMapVisioNotation
    {
        public string MapElement(string visioElementName)
        {
            // Matching is exact and case-sensitive, so "Task", a numbered name such as "task.2",
            // and unlisted names such as text annotation or separator all fall through to the null
            // default. Pool/lane, phase list, swimlane and CFF container all become
            // "horizontalRoad", and both sequence flow and dynamic connector become "Default".
            // Connector results use capitalised names, while node results are lowercase.
            return visioElementName switch
            {
                BpmnConstants.Elements.Task              => "task",
                BpmnConstants.Elements.Gateway           => "gateway_xor",
                BpmnConstants.Elements.IntermediateEvent => "intermediate_event_catch_none",
                BpmnConstants.Elements.StartEvent        => "start_event_none",
                BpmnConstants.Elements.EndEvent          => "end_event_none",
                BpmnConstants.Elements.DataObject        => "dataObject",
                BpmnConstants.Elements.DataStore         => "dataStorage",
                BpmnConstants.Elements.PoolLane          => "horizontalRoad",
                BpmnConstants.Elements.PhaseList         => "horizontalRoad",
                BpmnConstants.Elements.Swimlane          => "horizontalRoad",
                BpmnConstants.Elements.CFFContainer      => "horizontalRoad",
                BpmnConstants.Elements.CollapsedSubProcess => "sub_process_collapsed",
                BpmnConstants.Elements.ExpandedSubProcess  => "sub_process",
                BpmnConstants.Elements.Group             => "group_none",
                BpmnConstants.Elements.SequenceFlow      => "Default",
                BpmnConstants.Elements.MessageFlow       => "MessageFlow",
                BpmnConstants.Elements.Association       => "Association",
                BpmnConstants.Elements.DynamicConnector  => "Default",
                _ => null
            };
        }
    }
}
