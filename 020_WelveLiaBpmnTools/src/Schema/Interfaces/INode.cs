/*
 * Node contract with optional, settable id, name and default values.
 */
namespace WelveLia.BpmnTools.Schema.Interfaces;

public interface INode
{
    string? Id { get; set; }

    string? Name { get; set; }

    string? Default { get; set; }
}
