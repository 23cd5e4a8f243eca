/*
 * Immutable record describing the caller's role, the branch being viewed, and whether approval and
 * reference processes apply, set only at initialization.
 */
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Shared.Enums;

namespace WelveLia.Application.DTOs.ProcessModeling.Map;

public sealed record MapContextDto
{
    public AccessRole? UserRole { get; init; }
    public bool IsApprover { get; init; }
    public bool IsDraftBranch { get; init; }
    public bool IsLatestDraftBranch { get; init; }
    public bool IsApprovalEnabled { get; init; }
    /// <summary>
    /// ApprovalState and BranchApprovalState are separate nullable values that can differ.
    /// </summary>
    public ApprovalState? ApprovalState { get; init; }
    public ApprovalState? BranchApprovalState { get; init; }
    public bool IsReferenceProcessesEnabled { get; init; }
}
