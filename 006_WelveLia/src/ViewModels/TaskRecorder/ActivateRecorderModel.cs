/*
 * Request body naming recorder ids and the two licence flags to activate.
 */
namespace WelveLia.ViewModels.TaskRecorder;

public class ActivateRecorderModel
{
    public int[] Ids { get; set; }
    public bool LightRecorderLicensed { get; set; }
    public bool DarkRecorderLicensed { get; set; }
}
