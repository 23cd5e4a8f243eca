/*
 * Turns screenshot capture on or off for the recorder given by RecorderId.
 */
namespace WelveLia.InputModels.TaskRecorder;

using System.ComponentModel.DataAnnotations;

public class UpdateScreenshotSettingRequest
{
    [Required]
    public int RecorderId { get; set; }

    public bool ScreenshotEnabled { get; set; }
}
