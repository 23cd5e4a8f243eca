/*
 * Minimal segment contract whose only member is its SegmentKind tag.
 */
namespace WelveLia.Helpers.AiParser;

public interface IMessageSegment
{
    SegmentKind Kind { get; }
}
