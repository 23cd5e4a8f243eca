/*
 * One row of an allocation import, with every field kept as a raw string.
 */
namespace WelveLia.InputModels;

public class AllocationImportRequest
{
	public string WorkerId { get; set; }
	public string Type { get; set; }
	public string ProcessId { get; set; }
	public string Percent { get; set; }
}
