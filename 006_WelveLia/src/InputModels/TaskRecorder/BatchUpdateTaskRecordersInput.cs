/*
 * Carries a dark recorder mode and a screen recording flag, both optional, to apply to a list of
 * recorders by id.
 */
#region

using System.ComponentModel.DataAnnotations;
using WelveLia.Domain.TaskRecorder.Enums;

#endregion

namespace WelveLia.InputModels.TaskRecorder;

public class BatchUpdateTaskRecordersInput
{
    [Required] public List<int> TaskRecordersIds { get; set; } = null!;
    public DarkRecorderMode? DarkRecorderMode { get; set; }
    public bool? ScreenRecordEnabled { get; set; }
}
