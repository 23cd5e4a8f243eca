namespace WelveLia.Domain.ProcessModeling.Enums;

/// <summary>
/// Represents the type of action recorded in the approval history.
/// </summary>
public enum ApprovalHistoryActionType
{
	/// <summary>
	/// Generic status change action.
	/// </summary>
	StatusChanged = 10,

	/// <summary>
	/// Editors list was updated.
	/// </summary>
	EditorsUpdated = 20,

	/// <summary>
	/// Approval process was started.
	/// </summary>
	ApprovalStarted = 30,

	/// <summary>
	/// Approval process was cancelled.
	/// </summary>
	ApprovalCancelled = 40,

	/// <summary>
	/// Vote result was received from an approver.
	/// </summary>
	VoteReceived = 50,

	/// <summary>
	/// Vote was changed from approved to rejected (or vice versa).
	/// </summary>
	VoteChanged = 60,

	/// <summary>
	/// Approvers list was updated.
	/// </summary>
	ApproversUpdated = 70,

	/// <summary>
	/// Publish was scheduled to a future date.
	/// </summary>
	PublishScheduled = 80,

	/// <summary>
	/// Scheduled publish was cancelled.
	/// </summary>
	PublishScheduleCancelled = 90,

	/// <summary>
	/// A new approval stage started.
	/// </summary>
	StageStarted = 100,

	/// <summary>
	/// An approval stage completed (all approvers voted, deadline passed, or auto-approved).
	/// </summary>
	StageCompleted = 110,

	/// <summary>
	/// Approval date expiration processor fired for the entity.
	/// </summary>
	StageApprovalDateExpired = 120
}
