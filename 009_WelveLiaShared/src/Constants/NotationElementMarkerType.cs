/*
 * Numbering starts at 1, so default(NotationElementMarkerType), which is 0, matches no named
 * member.
 */
namespace WelveLia.Shared.Constants
{
    public enum NotationElementMarkerType
    {
        ParallelMultiInstance = 1,
        SequentialMultiInstance,
        Loop,
        Collection,
        Compensation,
        AdHoc,
        Collapsed,
        MultiplicityParticipants,
        Positive
    }
}
