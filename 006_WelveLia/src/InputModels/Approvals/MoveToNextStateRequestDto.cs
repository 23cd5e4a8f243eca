/*
 * Asks to move an approval process to a new state, with the process version, an optional comment,
 * a publish time and a parent branch.
 */
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Shared.Enums;

namespace WelveLia.InputModels.Approvals;

public sealed class MoveToNextStateRequestDto : IResourceRequest
{
    public Guid ProcessId { get; set; }

    public int ProcessVersion { get; set; }

    public ApprovalState NewState { get; set; }

    public string? Comment { get; set; }

    public DateTime? PublishDateTime { get; set; }

    public Guid? ParentBranchId { get; set; }

    /// <summary>
    /// Uses the default Guid string form of ProcessId, lowercase with hyphens, as the resource id.
    /// </summary>
    public string GetResourceId() => ProcessId.ToString();
}
