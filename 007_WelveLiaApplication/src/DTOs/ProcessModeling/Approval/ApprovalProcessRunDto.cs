using WelveLia.Application.DTOs.Common;
using WelveLia.Shared.Enums;

namespace WelveLia.Application.DTOs.ProcessModeling.Approval;

/// <summary>
///     Reprezentuje schvaľovací proces v detaile.
/// </summary>
public sealed class ApprovalProcessRunDto
{
	/// <summary>
	///     Identifikátor schvaľovacieho procesu.
	/// </summary>
	public Guid Id { get; set; }

	/// <summary>
	///     Aktuálny stav schvaľovacieho procesu.
	/// </summary>
	public ApprovalState CurrentState { get; set; }

	/// <summary>
	///     Všetky fázy schvaľovacieho procesu.
	/// </summary>
    public IEnumerable<ApprovalStageRunDto> Stages { get; set; }

	/// <summary>
	///     Používateľ, ktorý spustil schválenie.
	/// </summary>
	public Guid CreatedBy { get; set; }

	/// <summary>
	///     Zabráni zmene schvaľovateľov pri schvaľovaní.
	/// </summary>
	public required bool BanChangeApprovers  { get; set; }
	
	/// <summary>
	///     Zabráni zmene zástupcov schvaľovateľov pri schvaľovaní.
	/// </summary>
	public required bool BanChangeApproverDeputies  { get; set; }
	
	/// <summary>
	///     Dátum plánovaného publikovania.
	/// </summary>
	public DateTime? PublishDateTime { get; set; }
	
	/// <summary>
	///     Identifikátor pobočkového návrhu. (Iba ak sa edituje pobočkový návrh)
	/// </summary>
	public Guid? ApprovalBranchId { get; set; }
	
	/// <summary>
	///     Šablóna použitá v pobočkovom návrhu.
	/// </summary>
	public ResourceLiteDto? ApprovalTemplate { get; set; }

	/// <summary>
	///     Indikuje, použité šablóny boli editované.
	/// </summary>
	public bool IsTemplateEdited { get; set; }
}
