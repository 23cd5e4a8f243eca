/*
 * One approval stage as returned to clients. It holds its ordered approvers, the voting and
 * success rules, change bans, an optional deadline and an abstain status.
 */
using System;
using System.Collections.Generic;
using WelveLia.Models.Enums.Approvals;
using WelveLia.Shared.Models.Approvals;

namespace WelveLia.ViewModels.Approvals;

public class ApprovalStageResponse
{
    public Guid Id { get; set; }
    public string? StageName { get; set; }
    public required ushort Order { get; set; }
    
    public List<ApprovalResponse>? Approvers { get; set; }
    
    public ApprovalType ApprovalType { get; set; }
    public bool LimitApprovalTime { get; set; }
    
    /// <summary>
    /// Marked required, so every initializer must set it, while the deputies ban and vote-change
    /// flag may fall back to false.
    /// </summary>
    public required bool BanChangeApprovers { get; set; }
    public bool BanChangeApproverDeputies { get; set; }
    public bool AllowVoteChange { get; set; }
    
    public ApprovalSuccessPrinciple SuccessPrinciple { get; set; }
    public int? PercentageRequired { get; set; }
    
    /// <summary>
    /// Nullable, so a stage may carry no end time at all.
    /// </summary>
    public DateTime? EndDateTime { get; set; }
    
    public AbstainVoteStatus? AbstainVoteStatus { get; set; }
}
