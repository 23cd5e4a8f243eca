/*
 * Immutable positional record carrying five integer tallies, one per link state.
 */
namespace WelveLia.ApiControllers.Identity.Dto
{
    public sealed record LinkCountersResponse(
        int SuggestedCount,
        int ConfirmedCount,
        int ConflictedCount,
        int RejectedCount,
        int RemovedCount);
}
