/*
 * Merges the per-notation capability lists into single frozen sets. Callers can then ask, without
 * knowing the notation, whether an element type can hold child processes, boundary nodes or inner
 * nodes, attach to a border, or carry a reference. Each set is built on its first read through
 * Lazy and then reused. Because the sources are joined by string value, a key shared by two
 * notations appears once.
 */
using System.Collections.Frozen;
using WelveLia.Shared.Extensions;
using WelveLia.Shared.Constants.NotationElements;
using WelveLia.Shared.Constants.NotationElements.Uml;

namespace WelveLia.Shared.Constants.NotationElements;

public static class NotationsElements
{
    private static readonly Lazy<FrozenSet<string>> _canHaveChildProcesses = new(() =>
        new HashSet<string>(BpmnElements.CanHaveChildProcesses)
        .AddRange(VadElements.CanHaveChildProcesses)
        .AddRange(EpcElements.CanHaveChildProcesses)
        .AddRange(DfdElements.CanHaveChildProcesses)
        .AddRange(ArchimateElements.CanHaveChildProcesses)
        .AddRange(WorkflowElements.CanHaveChildProcesses)
        .AddRange(C4Elements.CanHaveChildProcesses)
        .ToFrozenSet());
    public static FrozenSet<string> CanHaveChildProcesses => _canHaveChildProcesses.Value;

    /// <summary>
    /// Only the BPMN and UML component rules feed boundary nodes, and the same pair feeds
    /// CanAttachToBorder.
    /// </summary>
    private static readonly Lazy<FrozenSet<string>> _canHaveBoundaryNodes = new(() =>
        new HashSet<string>(BpmnElements.CanHaveBoundaryNodes)
        .AddRange(UmlComponentsElements.CanHaveBoundaryNodes)
        .ToFrozenSet());
    public static FrozenSet<string> CanHaveBoundaryNodes => _canHaveBoundaryNodes.Value;

    /// <summary>
    /// Bpmn, Archimate, UML deployment, UML components and C4 contribute their CanHaveInnerNodes.
    /// Workflow, Vad and Epc contribute their CanHaveChildProcesses instead. C4's collection is
    /// empty, so it adds nothing.
    /// </summary>
    private static readonly Lazy<FrozenSet<string>> _canHaveInnerNodes = new(() =>
        new HashSet<string>(BpmnElements.CanHaveInnerNodes)
        .AddRange(WorkflowElements.CanHaveChildProcesses)
        .AddRange(VadElements.CanHaveChildProcesses)
        .AddRange(EpcElements.CanHaveChildProcesses)
        .AddRange(ArchimateElements.CanHaveInnerNodes)
        .AddRange(UmlDeploymentElements.CanHaveInnerNodes)
        .AddRange(UmlComponentsElements.CanHaveInnerNodes)
        .AddRange(C4Elements.CanHaveInnerNodes)
        .ToFrozenSet());
    public static FrozenSet<string> CanHaveInnerNodes => _canHaveInnerNodes.Value;

    private static readonly Lazy<FrozenSet<string>> _canAttachToBorder = new(() =>
        new HashSet<string>(BpmnElements.CanAttachToBorder)
        .AddRange(UmlComponentsElements.CanAttachToBorder)
        .ToFrozenSet());
    public static FrozenSet<string> CanAttachToBorder => _canAttachToBorder.Value;

    private static readonly Lazy<FrozenSet<string>> _canAttachReference = new(() =>
        new HashSet<string>(BpmnElements.CanAttachReference)
        .AddRange(WorkflowElements.CanAttachReference)
        .AddRange(VadElements.CanAttachReference)
        .AddRange(EpcElements.CanAttachReference)
        .AddRange(ArchimateElements.CanAttachReference)
        .AddRange(C4Elements.CanAttachReference)
        .ToFrozenSet());
    public static FrozenSet<string> CanAttachReference => _canAttachReference.Value;
}
