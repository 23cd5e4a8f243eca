/*
 * Names the users who become the authors of one version of a process.
 */
namespace WelveLia.InputModels;

public class AuthorsChangeRequest
{
	public Guid ProcessId { get; set; }

	public int Version { get; set; }

	public List<Guid> UserIds { get; set; }
}
