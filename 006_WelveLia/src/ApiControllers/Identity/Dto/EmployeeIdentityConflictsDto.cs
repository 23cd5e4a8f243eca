using System;

namespace WelveLia.ApiControllers.Identity.Dto
{
    /// <summary>
    /// Detailed employee identity information for conflict review/manual resolution.
    /// </summary>
    public sealed record EmployeeDetailDto(
        string EmployeeRowId,
        string DisplayName,
        string Email,
        string? Position,
        string? Department);

    /// <summary>
    /// A candidate employee proposed for linking to an unmatched user.
    /// </summary>
    public sealed record ConflictCandidateDto(
        Guid LinkId,
        Guid UserId,
        string UserDisplayName,
        string EmployeeRowId,
        string DisplayName,
        string Email,
        string? Department,
        string? Position,
        float Confidence);
}
