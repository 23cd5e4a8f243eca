/*
 * Classifies a map node type string into a BPMN element kind by testing fixed names and the
 * element sets loaded into hash sets. The checks run in a set order, and the first match wins.
 */
using WelveLia.AI.Models.Comparison;
using WelveLia.Shared.Constants.NotationElements;

namespace WelveLia.Infrastructure.Ai.Services;

/// <summary>
/// Классификатор вида элемента BPMN по типу узла карты. Наборы событий, задач и подпроцессов
/// берутся из <see cref="BpmnElements"/>.
/// </summary>
public static class BpmnNodeKindClassifier
{
    /// <summary>
    /// The sets are built once when the type initializes. They use the default string comparer, so
    /// lookups are case-sensitive.
    /// </summary>
    private static readonly HashSet<string> StartEvents = BpmnElements.StartEventElements.ToHashSet();
    private static readonly HashSet<string> EndEvents = BpmnElements.EndEventElements.ToHashSet();
    private static readonly HashSet<string> Tasks = BpmnElements.TaskElements.ToHashSet();
    private static readonly HashSet<string> Subprocesses = BpmnElements.SubProcessesElements.ToHashSet();

    public static BpmnNodeKind Classify(string nodeType)
    {
        if (string.IsNullOrEmpty(nodeType))
        {
            return BpmnNodeKind.Unknown;
        }

        // This check runs before the subprocess set, so this name yields SubProcessCollapsed even
        // if that set also lists it.
        if (nodeType == "sub_process_collapsed")
        {
            return BpmnNodeKind.SubProcessCollapsed;
        }

        if (StartEvents.Contains(nodeType))
        {
            return BpmnNodeKind.StartEvent;
        }

        if (EndEvents.Contains(nodeType))
        {
            return BpmnNodeKind.EndEvent;
        }

        // Event-based gateways are treated as exclusive.
        if (nodeType == "gateway_xor" || nodeType == "gateway_eventbased")
        {
            return BpmnNodeKind.ExclusiveGateway;
        }

        if (nodeType == "gateway_parallel")
        {
            return BpmnNodeKind.ParallelGateway;
        }

        // Complex gateways are grouped with inclusive ones.
        if (nodeType == "gateway_or" || nodeType == "gateway_complex")
        {
            return BpmnNodeKind.InclusiveGateway;
        }

        // Tasks and subprocesses share one kind.
        if (Tasks.Contains(nodeType) || Subprocesses.Contains(nodeType))
        {
            return BpmnNodeKind.Activity;
        }

        // Names matching none of the checks fall back to Unknown, as null and empty input do.
        return BpmnNodeKind.Unknown;
    }
}
