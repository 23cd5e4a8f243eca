/*
 * BPMN element contract extended with optional source and target reference ids.
 */
namespace WelveLia.BpmnTools.Schema.Interfaces;

public interface IFlow : IBpmnElement
{
    string? SourceRef { get; set; }

    string? TargetRef { get; set; }
}
