using WelveLia.Shared.Enums;

namespace WelveLia.Application.DTOs.ProcessModeling.Approval;

/// <summary>
///     Zjednodušené info o stave schvalovacieho procesu.
/// </summary>
/// <param name="Status">Aktuálny stav schvalovacieho procesu.</param>
/// <param name="CreatedBy">Používateľ, ktorý spustil schválenie.</param>
public record ApprovalProcessLiteDto(
	ApprovalState Status,
	Guid CreatedBy
);
