namespace WelveLia.Application.DTOs.ProcessModeling.Approval;

/// <summary>
///     Reprezentuje upravenú šablónu pre schvaľovacie procesy.
/// </summary>
public sealed record EditedApprovalTemplateDto
{
    /// <summary>
    ///     Schvaľovacie fázy uprávanej šablóny.
    /// </summary>
    public List<EditedApprovalStageDto> Stages { get; init; } = [];
}
