namespace WelveLia.BpmnTools.Schema.Interfaces;

/// <summary>
/// Marks a process-like container (process, sub-process, transaction).
/// </summary>
public interface IProcess : IBpmnElement
{
}
