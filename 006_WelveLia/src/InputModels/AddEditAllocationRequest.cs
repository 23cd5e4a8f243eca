/*
 * Request body for adding or editing a worker's allocation to a position across a list of node
 * ids.
 */
namespace WelveLia.InputModels;

public class AddEditAllocationRequest
{
	public Guid? WorkerId { get; set; }
	public int? ItemIndex { get; set; }
	public Guid PositionId { get; set; }
	public List<Guid> NodesIds { get; set; }
	public float Value { get; set; }
	public int Type { get; set; }
	public int Index { get; set; }
}
