using WelveLia.Models.Enums.Approvals;
using WelveLia.Shared.Models.Approvals;

namespace WelveLia.Application.DTOs.ProcessModeling.Approval;

/// <summary>
///     Schvaľovacia fáza v detaile.
/// </summary>
public sealed class ApprovalStageRunDto
{
	/// <summary>
	///     Identifikátor schvaľovacej fázy.
	/// </summary>
	public Guid Id { get; set; }
	/// <summary>
	///     Indikátor aktivity schvaľovacej fázy.
	/// </summary>
    public bool IsActive { get; set; }
    
    /// <summary>
    /// Názov fázy schvaľovania
    /// </summary>
    public required string StageName { get; set; }
    
    /// <summary>
    /// Poradie fázy schvaľovania
    /// </summary>
    public required ushort Order { get; set; }
    
    /// <summary>
    /// Typ hlasovania (serial alebo paralelný)
    /// </summary>
    public ApprovalType ApprovalType { get; set; }
    
    /// <summary>
    ///  Definuje pravidla pre vyhodnotenie úspešnosti hlasovania
    /// </summary>
    public ApprovalSuccessPrinciple SuccessPrinciple { get; set; }
    
    /// <summary>
    ///  Percento vyžadované na úspech.
    /// </summary>
    public int? PercentageRequired { get; set; }
    
    /// <summary>
    ///     Časová lehota pre schvaľovanie fázy.
    /// </summary>
    public bool LimitApprovalTime { get; set; }

    /// <summary>
    ///     Zabráni zmene schvaľovateľov pri schvaľovaní.
    /// </summary>
    public required bool BanChangeApprovers  { get; set; }
    
    /// <summary>
    ///     Zabráni zmene zástupcov schvaľovateľov pri schvaľovaní.
    /// </summary>
    public required bool BanChangeApproverDeputies  { get; set; }
    
    /// <summary>
    ///     Povolenie meniť hlas po jeho zadaní.
    /// </summary>
    public bool AllowVoteChange { get; set; }
    
    /// <summary>
    ///     Termín do kedy treba hlasovať.
    /// </summary>
    public DateTime? EndDateTime { get; set; }
    
    /// <summary>
    ///     Stav, ktorým sa reprezentuju zdržanie sa hlasovania.
    /// </summary>
    public AbstainVoteStatus? AbstainVoteStatus { get; set; }
    
    /// <summary>
    ///     Všetci schvaľovatelia tejto fázy.
    /// </summary>
    public IEnumerable<ApprovalApproverRunDto> Approvers { get; set; }
}
