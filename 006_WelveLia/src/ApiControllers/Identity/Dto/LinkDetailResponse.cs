/*
 * Defines an immutable positional record that gathers one link's full detail for a response,
 * combining fields about a user, fields about an employee row, and a list of conflict candidates.
 */
using System;
using System.Collections.Generic;

namespace WelveLia.ApiControllers.Identity.Dto
{
    /// <summary>
    /// ProposedAt is always set, while the confirm and reject times, actors and reasons are
    /// nullable. Status and Method are plain strings, not enums.
    /// </summary>
    public sealed record LinkDetailResponse(
        Guid LinkId,
        Guid UserId,
        string? UserName,
        string? UserDisplayName,
        string? UserEmail,
        string EmployeeRowId,
        string? EmployeeDisplayName,
        string? EmployeeEmail,
        string? EmployeeDepartment,
        string? EmployeePosition,
        string Status,
        string Method,
        float Confidence,
        DateTimeOffset ProposedAt,
        Guid? ProposedByUserId,
        DateTimeOffset? ConfirmedAt,
        Guid? ConfirmedByUserId,
        DateTimeOffset? RejectedAt,
        Guid? RejectedByUserId,
        string? RejectReason,
        string? AssignReason,
        string? EvidenceHash,
        IReadOnlyList<ConflictCandidateDto> ConflictCandidates);
}
