/*
 * Converts identity-linking read models from the service layer into API response records, as
 * extension methods that controllers call on the objects they load. The mappers pass values by
 * position, except in the not-linked placeholder, so argument order must match each response
 * constructor. Status and method enums become their member names, so clients receive strings
 * rather than numbers. The detail mapper hides the evidence hash from non-admins and copies
 * conflict candidates into a list. The current-user mapper turns a missing link into a fixed
 * not-linked placeholder.
 */
namespace WelveLia.ApiControllers.Identity;

using System.Linq;
using WelveLia.Application.Identity.Models;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Identity.Dto;
using WelveLia.ApiControllers.Identity.Dto;

/// <summary>
/// Маппинг доменных DTO AI-kit в API response-модели.
/// Контроллеры не должны знать про конкретные read-DTO сервисов — только про API-контракты.
/// </summary>
internal static class IdentityDtoMappers
{
    /// <summary>
    /// Status and Method are sent as enum names via ToString, so renaming an enum member changes
    /// what API clients receive.
    /// </summary>
    public static LinkListItemResponse ToResponse(this UserEmployeeLinkSummary summary) =>
        new(
            summary.LinkId,
            summary.UserId,
            summary.UserName,
            summary.UserDisplayName,
            summary.UserEmail,
            summary.EmployeeRowId,
            summary.EmployeeDisplayName,
            summary.EmployeeDepartment,
            summary.Status.ToString(),
            summary.Method.ToString(),
            summary.Confidence,
            summary.ProposedAt,
            summary.ConfirmedAt,
            summary.RejectedAt);

    /// <summary>
    /// The evidence hash reaches the response only when isAdmin is true; with isAdmin false and
    /// evidenceHash "abc" the field is null. Conflict candidates are projected and materialized
    /// with ToList, so the response holds a finished list rather than a deferred query over the
    /// detail.
    /// </summary>
    public static LinkDetailResponse ToResponse(this UserEmployeeLinkDetail detail, bool isAdmin, string? evidenceHash = null) =>
        new(
            detail.LinkId,
            detail.UserId,
            detail.UserName,
            detail.UserDisplayName,
            detail.UserEmail,
            detail.EmployeeRowId,
            detail.EmployeeDisplayName,
            detail.EmployeeEmail,
            detail.EmployeeDepartment,
            detail.EmployeePosition,
            detail.Status.ToString(),
            detail.Method.ToString(),
            detail.Confidence,
            detail.ProposedAt,
            detail.ProposedByUserId,
            detail.ConfirmedAt,
            detail.ConfirmedByUserId,
            detail.RejectedAt,
            detail.RejectedByUserId,
            detail.RejectReason,
            detail.AssignReason,
            isAdmin ? evidenceHash : null,
            detail.ConflictCandidates
                .Select(candidate => new ConflictCandidateDto(
                    candidate.LinkId,
                    candidate.UserId,
                    candidate.UserDisplayName,
                    candidate.EmployeeRowId,
                    candidate.DisplayName,
                    candidate.Email,
                    candidate.Department,
                    candidate.Position,
                    candidate.Confidence))
                .ToList());

    /// <summary>
    /// All five counts go in by position in one order; reordering the response constructor would
    /// silently swap counts of the same type.
    /// </summary>
    public static LinkCountersResponse ToResponse(this LinkStatusCounters counters) =>
        new(
            counters.SuggestedCount,
            counters.ConfirmedCount,
            counters.ConflictedCount,
            counters.RejectedCount,
            counters.RemovedCount);

    /// <summary>
    /// Several arguments are strings passed by position, so the response constructor must keep the
    /// order display name, email, position, department.
    /// </summary>
    public static EmployeeSummaryResponse ToResponse(this EmployeeSummary summary) =>
        new(
            summary.EmployeeRowId,
            summary.DisplayName,
            summary.Email,
            summary.Position,
            summary.Department);

    /// <summary>
    /// This is an extension on a nullable link, so it can be called on a null reference and handles
    /// that case itself.
    /// </summary>
    public static MyEmployeeResponse ToMyResponse(this EvvivioUserEmployeeLink? link, EmployeeSummary? employee)
    {
        // With no link, the employee argument is ignored and the result is a fixed placeholder:
        // literal status and method strings, zero confidence and no dates.
        if (link is null)
        {
            return new MyEmployeeResponse(
                LinkId: null,
                Status: "NotLinked",
                Method: "None",
                Confidence: 0f,
                Employee: null,
                ProposedAt: null,
                ConfirmedAt: null);
        }

        // A link can exist without a loaded employee; the response then still carries the link
        // data, with Employee left null.
        EmployeeDetailDto? detail = employee is null
            ? null
            : new EmployeeDetailDto(
                employee.EmployeeRowId,
                employee.DisplayName,
                employee.Email,
                employee.Position,
                employee.Department);

        // Unlike the placeholder literals above, these status and method strings come from the
        // link's enum member names.
        return new MyEmployeeResponse(
            link.Id,
            link.Status.ToString(),
            link.Method.ToString(),
            link.Confidence,
            detail,
            link.ProposedAt,
            link.ConfirmedAt);
    }
}
