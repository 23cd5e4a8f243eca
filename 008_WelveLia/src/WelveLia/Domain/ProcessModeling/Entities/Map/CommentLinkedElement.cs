/*
 * Init-only record that pairs an element id with its comment element type.
 */
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Domain.ProcessModeling.Entities.Map;

public record CommentLinkedElement
{
    public Guid ElementId { get; init; }
    public CommentElementType ElementType { get; init; }
}
