/*
 * Wraps one user event mask setting to save for process search.
 */
using WelveLia.Domain.TaskRecorder.Entities;

namespace WelveLia.InputModels;

public class SaveSearchProcessSettingsRequest
{
    public UserEventMaskSetting EventMaskSetting { get; set; }
}
