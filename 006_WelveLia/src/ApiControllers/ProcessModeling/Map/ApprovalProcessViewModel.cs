using WelveLia.Application.DTOs.ProcessModeling.Approval;

namespace WelveLia.ViewModels;

/// <summary>A map's approval process with what the current user may do with it (MapsQueryController).</summary>
public class ApprovalProcessViewModel
{
    public ApprovalProcessWithDetailsDto? ApprovalProcess { get; set; }
    public bool IsAllowToEdit { get; set; }
    public bool IsAllowToEditApproval { get; set; }
    public bool IsAllowToApprove { get; set; }
}
