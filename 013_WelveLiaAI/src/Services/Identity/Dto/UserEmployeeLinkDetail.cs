using WelveLia.Domain.Identity.Enums;

namespace WelveLia.AI.Services.Identity.Dto;

/// <summary>Reconcile read-back of a user-to-employee link.</summary>
/// <param name="EmployeeRowId">Row id of the linked employee, if any.</param>
/// <param name="ConflictCandidates">Human-readable conflict reasons surfaced
/// by the reconciler when an edge has competing evidence.</param>
public sealed record UserEmployeeLinkDetail(
    Guid LinkId,
    Guid UserId,
    string UserName,
    string? UserDisplayName,
    string? UserEmail,
    string? EmployeeRowId,
    string? EmployeeDisplayName,
    string? EmployeeEmail,
    string? EmployeeDepartment,
    string? EmployeePosition,
    IdentityMappingStatus Status,
    WelveLia.AI.Models.Ocel.IdentityMatchMethod Method,
    float Confidence,
    DateTimeOffset ProposedAt,
    Guid? ProposedByUserId,
    DateTimeOffset? ConfirmedAt,
    Guid? ConfirmedByUserId,
    DateTimeOffset? RejectedAt,
    Guid? RejectedByUserId,
    string? RejectReason,
    string? AssignReason,
    IReadOnlyList<ConflictCandidate> ConflictCandidates);
