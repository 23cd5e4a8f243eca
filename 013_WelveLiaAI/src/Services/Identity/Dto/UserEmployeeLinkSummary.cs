using WelveLia.AI.Models.Ocel;
using WelveLia.Domain.Identity.Enums;

namespace WelveLia.AI.Services.Identity.Dto;

/// <summary>
/// Кандидат на связку User↔Employee для оператора.
/// </summary>
public sealed record UserEmployeeLinkSummary(
    Guid LinkId,
    Guid UserId,
    string UserName,
    string? UserDisplayName,
    string? UserEmail,
    string EmployeeRowId,
    string? EmployeeDisplayName,
    string? EmployeeDepartment,
    IdentityMappingStatus Status,
    IdentityMatchMethod Method,
    float Confidence,
    DateTimeOffset ProposedAt,
    DateTimeOffset? ConfirmedAt,
    DateTimeOffset? RejectedAt);
