/*
 * Settings for the recorder, with every flag defaulting to true, so an object built without values
 * turns on every option.
 */
namespace WelveLia.Application.DTOs.TaskRecorder.RecordingRules;

public class RecorderSettingsDto
{
    public bool RequiringAdminRightsForExit { get; set; } = true;

    public bool ShowNotification { get; set; } = true;

    public bool UsingWebExtension { get; set; } = true;

    public bool UsingSapProvider { get; set; } = true;
}
