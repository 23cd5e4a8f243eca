/*
 * Holds one stage of a running approval process: settings copied from a template stage, the
 * stage's approvers and the logic that tallies their votes. GetVoteResults counts approvals and
 * rejections and hands the counts to DetermineSuccess, which turns them into accepted (true),
 * rejected (false) or still open (null) according to SuccessPrinciple. Approvers who have not
 * voted count toward a side only after the time limit has passed. IsActive is not stored in the
 * database; ApprovalProcess.GetCurrentStageRun sets it on the first stage that is not yet
 * accepted.
 */
using WelveLia.Domain.ProcessModeling.Enums;
using System.ComponentModel.DataAnnotations.Schema;
using WelveLia.Models.Enums.Approvals;
using WelveLia.Shared.Models.Approvals;

namespace WelveLia.Domain.ProcessModeling.Entities.Approval;

/// <summary>
/// Стадия процесса согласования.
/// Копируется из шаблона как ApprovalStageRun
/// </summary>
public class ApprovalStageRun
{
    public Guid Id { get; set; }

    public Guid ApprovalProcessId { get; set; }

    public ApprovalProcess ApprovalProcess { get; set; }

    public required string StageName { get; set; }

    /// <summary>
    /// Определяет порядок выполнения стадий
    /// </summary>
    public required ushort Order { get; set; }

    /// <summary>
    /// Шаблон согласования, актуально только для дочерних процессов
    /// </summary>
    public ApprovalType ApprovalType { get; set; }

    public ApprovalSuccessPrinciple SuccessPrinciple { get; set; }

    public int? PercentageRequired { get; set; }

    public bool LimitApprovalTime { get; set; }

    public required bool BanChangeApprovers { get; set; }

    public required bool BanChangeApproverDeputies { get; set; }

    public bool AllowVoteChange { get; set; }

    public DateTime? EndDateTime { get; set; }

    /// <summary>
    /// Утверждающие
    /// </summary>
    public List<ApprovalApproverRun> Approvers { get; set; } = [];

    public AbstainVoteStatus? AbstainVoteStatus { get; set; }

    [NotMapped]
    public bool IsActive { get; set; }

    /// <summary>
    /// Проверка, есть ли истечение срока окончания согласования на стадии
    /// </summary>
    /// <returns></returns>
    public bool HasIsApprovalTimeExpiration
    {
        get { return LimitApprovalTime && EndDateTime.HasValue; }
    }

    public (int voteCount, int approveCount, int disapproveCount, bool? hasAccepted) GetVoteResults(
        DateTime currentTime)
    {
        // The comparison is strict, so at exactly EndDateTime the stage is not yet expired;
        // without LimitApprovalTime or an EndDateTime it never expires.
        var isApprovalTimeExpired = LimitApprovalTime && EndDateTime.HasValue && EndDateTime.Value < currentTime;
        var approveCount = 0;
        var disapproveCount = 0;
        foreach (var approver in Approvers)
        {
            if (approver.HasApproved is not null)
            {
                if (approver.HasApproved.Value)
                {
                    approveCount++;
                }
                else
                {
                    disapproveCount++;
                }
            }
            else
            {
                // A silent approver stays "waiting" before expiry, and also after expiry when
                // AbstainVoteStatus is null.
                if (!isApprovalTimeExpired) continue;
                if (AbstainVoteStatus != null)
                {
                    // Any non-null AbstainVoteStatus other than Approved turns an abstention into
                    // a rejection.
                    if (AbstainVoteStatus == WelveLia.Models.Enums.Approvals.AbstainVoteStatus.Approved)
                    {
                        approveCount++;
                    }
                    else
                    {
                        disapproveCount++;
                    }
                }
            }
        }

        // This is the number of approvers, not the number of votes cast; DetermineSuccess needs it
        // to work out how many votes are still waiting.
        var voteCount = Approvers.Count;
        var hasAccepted = DetermineSuccess((voteCount, approveCount, disapproveCount));
        return (voteCount, approveCount, disapproveCount, hasAccepted);
    }

    private bool? DetermineSuccess((int votesPresent, int approveCount, int disapproveCount) votes)
    {
        var (votesPresent, approveCount, disapproveCount) = votes;

        var waiting = votesPresent - approveCount - disapproveCount;
        var decided = approveCount + disapproveCount;

        switch (SuccessPrinciple)
        {
            case ApprovalSuccessPrinciple.AllApprove:
                // A single rejection ends an AllApprove stage at once unless votes can change.
                // With AllowVoteChange the result stays null until nobody is waiting, and then it
                // is false if any rejection remains.
                if (disapproveCount > 0 && !AllowVoteChange)
                    return false;
                if (waiting != 0)
                    return null;
                return approveCount == votesPresent;
            case ApprovalSuccessPrinciple.Percentage:
                if (!PercentageRequired.HasValue)
                    throw new InvalidOperationException("PercentageRequired is not set for Percentage principle");
                // A stage where nobody has decided yet is open. This check also covers a stage
                // with no approvers, so the division below never runs with zero approvers.
                if (decided == 0)
                    return null;
                if (decided == votesPresent)
                    return (double)approveCount / votesPresent * 100 >= PercentageRequired.Value;

                // Best case: if even counting every waiting approver as an approval stays below
                // the threshold, the stage fails early. For example, 5 approvers, 1 approval, 2
                // rejections and 80 required: (1+2)/5 = 60% < 80, so the result is false.
                if ((double)(approveCount + waiting) / votesPresent * 100 < PercentageRequired.Value)
                    return false;
                return null;
        }

        // Any principle not handled above evaluates to false.
        return false;
    }

    public bool IsApprovalTimeExpired(DateTime currentTime)
    {
        if (HasIsApprovalTimeExpiration)
        {
            // Uses the same strict comparison as GetVoteResults, so both agree on whether the
            // stage has expired.
            return EndDateTime!.Value < currentTime;
        }

        return false;
    }

    public bool IsSequential()
    {
        return ApprovalType == ApprovalType.Sequential || ApprovalType == ApprovalType.SequentialPositiveOnly;
    }
}
