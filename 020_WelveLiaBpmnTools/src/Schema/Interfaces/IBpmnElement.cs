/*
 * Contract for BPMN elements with an optional id and name and a read-only type.
 */
namespace WelveLia.BpmnTools.Schema.Interfaces;

public interface IBpmnElement
{
    string? Id { get; set; }

    string? Name { get; set; }

    string Type { get; }
}
