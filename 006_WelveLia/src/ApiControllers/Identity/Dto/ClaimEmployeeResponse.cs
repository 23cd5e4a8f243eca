namespace WelveLia.ApiControllers.Identity.Dto
{
    /// <summary>Response DTO for the Employee Claim endpoint.</summary>
    /// <param name="LinkId">Record Id of the user-employee link row.</param>
    /// <param name="Status">Resulting link status.</param>
    /// <param name="Method">Lookup method that was used.</param>
    /// <param name="MessageCode">Non-localized code that identifies the outcome message.</param>
    public sealed record ClaimEmployeeResponse(
        Guid LinkId,
        string Status,
        string? Method,
        string MessageCode);
}
