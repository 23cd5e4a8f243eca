using WelveLia.Models.Enums.Approvals;
using WelveLia.Shared.Models.Approvals;

namespace WelveLia.Application.DTOs.ProcessModeling.Approval;

/// <summary>
///     Reprezentuje upravenú fázu pre schvaľovacie procesy.
/// </summary>
public sealed record EditedApprovalStageDto
{
    /// <summary>
    ///     Názov fázy.
    /// </summary>
    public string StageName { get; init; } = string.Empty;

    /// <summary>
    ///     Schvaľovatelia fázy. (Šablóna použatá pre spustenie schvaľovania založená na upravených schvaľovateľoch)
    /// </summary>
    public List<EditedApproverDto> Approvers { get; init; } = [];
    
    /// <summary>
    ///     Typ schvaľovania.
    /// </summary>
    public ApprovalType ApprovalType { get; init; }
    
    /// <summary>
    ///     Povolenie zmeny hlasovania schvaľovateľovi, ktorý už hlasoval.
    /// </summary>
    public bool AllowVoteChange { get; init; }
    
    /// <summary>
    ///     Zabráni zmene schvaľovateľov pri schvaľovaní.
    /// </summary>
    public bool BanChangeApprovers { get; init; }
    
    /// <summary>
    ///     Zabráni zmene zástupcov pri schvaľovaní.
    /// </summary>
    public bool BanChangeApproverDeputies { get; init; }
    
    /// <summary>
    ///     Časová lehota pre schvaľovanie fázy.
    /// </summary>
    public bool LimitApprovalTime { get; init; }

    /// <summary>
    ///     Zásada úspechu schvaľovania.
    /// </summary>
    public ApprovalSuccessPrinciple SuccessPrinciple { get; init; }
    
    /// <summary>
    ///     Vyžadovaný percentuálny podiel zvolení pre úspech ak
    ///     ApprovalSuccessPrinciple je iný ako ApprovalSuccessPrinciple.Default.
    /// </summary>
    public int? PercentageRequired { get; init; }
    
    /// <summary>
    ///     Dátum a čas ukončenia fázy.
    /// </summary>
    public DateTime? EndDateTime { get; init; }
    
    /// <summary>
    ///     Zdržanie sa hlasovania sa bude evidovať ako hlas.
    /// </summary>
    public AbstainVoteStatus? AbstainVoteStatus { get; init; }
}
