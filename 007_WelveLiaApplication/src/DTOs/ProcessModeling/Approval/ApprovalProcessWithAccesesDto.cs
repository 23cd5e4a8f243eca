namespace WelveLia.Application.DTOs.ProcessModeling.Approval;

/// <summary>
///     Reprezentuje schvaľovací proces a oprávnenia aktuálneho používateľa.
/// </summary>
public sealed class ApprovalProcessWithAccesesDto
{
    /// <summary>
    ///     Detail schvaľovacieho procesu.
    /// </summary>
    public ApprovalProcessWithDetailsDto ApprovalProcess { get; set; }
    
    /// <summary>
    ///     Indikuje, či môže aktuálny používateľ upravovať aktuálny návrh.
    /// </summary>
    public bool IsAllowToEdit { get; set; }

    /// <summary>
    ///     Indikuje, či môže aktuálny používateľ schválovať aktuálnu fázu aktuálneho návrhu.
    /// </summary>
    public bool IsAllowToApprove { get; set; }

    /// <summary>
    ///     Indikuje, či môže aktuálny používateľ menit schvaľovateľov aktuálneho návrhu.
    /// </summary>
    public bool IsAllowToChangeLevel { get; set; }
}
