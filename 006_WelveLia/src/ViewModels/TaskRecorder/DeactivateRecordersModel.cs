/*
 * Request body naming recorder ids and which licence kinds to remove.
 */
namespace WelveLia.ViewModels.TaskRecorder;

public class DeactivateRecordersModel
{
    public int[] Ids { get; set; }
    public bool IsDeactivateLightLicense { get; set; }
    public bool IsDeactivateDarkLicense { get; set; }
}
