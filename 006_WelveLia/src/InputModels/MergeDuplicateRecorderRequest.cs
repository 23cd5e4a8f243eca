/*
 * Pairs an original id with a duplicate id for one merge.
 */
namespace WelveLia.InputModels;

public class MergeDuplicateRecorderRequest
{
    public int OriginalId { get; set; }
    public int DuplicateId { get; set; }
}
