namespace WelveLia.Application.DTOs.ProcessModeling.Approval;

/// <summary>
///     Request na zmenu editorov návrhu.
/// </summary>
public sealed class ChangeCoEditorRequestDto
{
	/// <summary>
	///    Identifikátor procesu.
	/// </summary>
	public Guid ProcessId { get; set; }
	
	/// <summary>
	///    Identifikátory nových editorov.
	/// </summary>
	public IEnumerable<Guid>? CoEditorIds { get; set; }
}
