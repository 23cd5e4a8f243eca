/*
 * Gives the two outcomes of an abstain vote, numbered from one.
 */
namespace WelveLia.Models.Enums.Approvals;

public enum AbstainVoteStatus
{
  Approved = 1,
  NotApproved = 2
}
