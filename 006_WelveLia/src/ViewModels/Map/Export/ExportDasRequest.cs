/*
 * Parameters for one export: project and node ids, two paging flags, output file name, a reference
 * log id and raw image bytes.
 */
namespace WelveLia.ViewModels.Map.Export;

public class ExportDasRequest
{
    public Guid ProjectId { get; set; }
    public Guid NodeId { get; set; }
    public bool BreakPages { get; set; }
    public bool NumbersInPages { get; set; }
    public string FileName { get; set; }
    public Guid ReferenceLogId { get; set; }
    public byte[] ImageData { get; set; }
}
