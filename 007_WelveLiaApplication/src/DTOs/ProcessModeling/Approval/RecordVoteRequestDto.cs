namespace WelveLia.Application.DTOs.ProcessModeling.Approval;

/// <summary>
///     DTO reprezentuje request pre zadanie hlasu.
/// </summary>
public sealed class RecordVoteRequestDto
{
	/// <summary>
	///     Identifikátor workflow instancie procesu.
	/// </summary>
	public Guid ProcessId { get; set; }
	
	/// <summary>
	///     Verzia procesu.
	/// </summary>
	public int ProcessVersion { get; set; }
	
	/// <summary>
	///     Indikuje kladný hlas.
	/// </summary>
	public bool IsApproved { get; set; }
	
	/// <summary>
	///     Komentár hlasovania.
	/// </summary>
	public string? Comment { get; set; }
}
