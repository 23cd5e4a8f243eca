/*
 * Maps BPMN graph node types to map node type strings and tells which of them carry a label. Only
 * tasks, exclusive and parallel gateways, and start and end events have a mapping.
 */
using WelveLia.Mining.Models;

namespace WelveLia.Infrastructure.Ai.Services;

/// <summary>
/// Соответствие типов узлов BPMN-графа типам узлов карты.
/// </summary>
public static class BpmnGraphTypeMapper
{
    /// <summary>
    /// Any other type throws NotSupportedException, which aborts the caller's command building.
    /// </summary>
    public static string ToMapNodeType(BpmnNodeType nodeType)
        => nodeType switch
        {
            BpmnNodeType.Task => "task",
            BpmnNodeType.ExclusiveGateway => "gateway_xor",
            BpmnNodeType.ParallelGateway => "gateway_parallel",
            BpmnNodeType.StartEvent => "start_event_none",
            BpmnNodeType.EndEvent => "end_event_none",
            _ => throw new NotSupportedException($"Неподдерживаемый тип узла BPMN: '{nodeType}'")
        };

    /// <summary>
    /// Only Task counts, so events and gateways get empty labels.
    /// </summary>
    public static bool IsActivity(BpmnNodeType nodeType)
        => nodeType == BpmnNodeType.Task;
}
