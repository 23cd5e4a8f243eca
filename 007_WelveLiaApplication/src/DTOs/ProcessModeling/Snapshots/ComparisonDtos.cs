/*
 * Records for a process model: nodes that can nest under a parent id, connectors from a source id
 * to a target id, properties with string values, and comments tied to element ids.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Snapshots;

public sealed record ProcessModelNode(
    Guid Id, string Type, string Label, Guid? ParentId, bool IsBoundary,
    IReadOnlyList<string> Markers, Guid? NestedMapId, Guid? ReferencedMapId,
    IReadOnlyList<ProcessModelProperty> Properties);

public sealed record ProcessModelConnector(
    Guid Id, Guid SourceId, Guid TargetId, string Type, string Label,
    IReadOnlyList<string> Markers, IReadOnlyList<ProcessModelProperty> Properties);

public sealed record ProcessModelProperty(
    int TemplateId, string Name, int TypeId, IReadOnlyList<string> Values)
{
    /// <summary>
    /// These two are outside the positional constructor, so they are set only through an object
    /// initializer and are left out of Deconstruct, though record equality still compares them.
    /// </summary>
    public string ValueType { get; init; }
    public string Format { get; init; }
}

public sealed record ProcessModelComment(
    Guid Id, Guid? ParentId, string Text, bool IsResolved, IReadOnlyList<Guid> ElementIds);
