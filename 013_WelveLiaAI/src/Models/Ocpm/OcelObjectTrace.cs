/*
 * One object's identifier and type, with the activity events recorded for it.
 */
namespace WelveLia.AI.Models.Ocpm
{
    public sealed record OcelObjectTrace(
        string ObjectId,
        string ObjectType,
        IReadOnlyList<WelveLia.Mining.Models.ActivityEvent> Events);
}
