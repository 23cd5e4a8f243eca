using WelveLia.Shared.Enums;

namespace WelveLia.Application.DTOs.ProcessModeling.Approval;

/// <summary>
///     Request na prechod medzi stavmi v state machine.
/// </summary>
/// <param name="ProcessId">Identifikátor procesu.</param>
/// <param name="NewState">Nový stav schvaľovania na konci prechodu.</param>
/// <param name="UserId">Identifikátor používateľa.</param>
/// <param name="Comment">Komentár k prechodu.</param>
/// <param name="PublishDateTime">Kedy zverejniť zmeny (pri schválení).</param>
/// <param name="ParentBranchId">Identifikátor pobočkového návrhu ak schválenie tohto návrhu bude schvaľovať aj pobočkový návrh, ktorý mu bol vytvorený.</param>
public sealed record StateTransitionRequest(
	Guid ProcessId,
	ApprovalState NewState,
	Guid UserId,
	string Comment,
	DateTime? PublishDateTime = null,
	Guid? ParentBranchId = null
);
