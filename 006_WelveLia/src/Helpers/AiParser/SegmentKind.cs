/*
 * The segment tags start at 1, so the enum's default value 0 matches no named kind.
 */
namespace WelveLia.Helpers.AiParser;

public enum SegmentKind
{
    Text = 1,
    Tree = 2,
    Map = 3,
    Invalid = 4
}
