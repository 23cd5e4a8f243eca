/*
 * Concrete segment records produced by the message parser; each reports a fixed Kind, and ToString
 * gives a readable summary, except MapSegment, which keeps the record's generated ToString.
 */
using System.Text.Json;
using WelveLia.Application.DTOs.Gpt.Map;

namespace WelveLia.Helpers.AiParser;

public sealed record InvalidSegment(string Reason, string Raw) : IMessageSegment
{
    public SegmentKind Kind => SegmentKind.Invalid;
    public override string ToString() => $"INVALID: {Reason}";
}

public sealed record TextSegment(string Text) : IMessageSegment
{
    public SegmentKind Kind => SegmentKind.Text;
    /// <summary>
    /// Text segments print their raw text unchanged.
    /// </summary>
    public override string ToString() => Text;
}

public sealed record TreeSegment(AiTreeDto Dto) : IMessageSegment
{
    public SegmentKind Kind => SegmentKind.Tree;
    public override string ToString() => $"Tree «{Dto.SpaceName}» с {Dto.Items.Length} узлами";
}

public sealed record MapSegment(AiMapDto Dto) : IMessageSegment
{
    public SegmentKind Kind => SegmentKind.Map;
}
