namespace WelveLia.ApiControllers.Identity.Dto
{
    /// <summary>Response DTO for the Auto Match endpoint.</summary>
    /// <param name="MatchedCount">Number of records that were automatically matched.</param>
    public sealed record AutoMatchResultResponse(int MatchedCount);
}
