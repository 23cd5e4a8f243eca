using WelveLia.Application.DTOs.Core.Identity;

namespace WelveLia.Application.DTOs.ProcessModeling.Approval;

/// <summary>
///     An approver of a stage: the user shown (the approver or a deputy), the decision and the deputies.
/// </summary>
public sealed class ApproversRunDitailsDto
{
    public ushort Order { get; set; }
    public ApproverDecision Decision { get; set; }
    public UserLiteDto? Approver { get; set; }
    public bool IsDeputy { get; set; }
    public List<UserLiteDto> Deputies { get; set; } = [];
}
