/*
 * Holds one captured activity event for a recorder: the foreground process, window and executable
 * details, click, keystroke and distance counts, optional CPU and memory readings, and a nullable
 * link to a working program.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveLia.Domain.TaskRecorder.Entities;

public class ActivityDimensional
{
    [Key]
    public int Id { get; set; }

    public int? TaskRecorderId { get; set; }
    public TaskRecorder Recorder { get; set; }

    public DateTime EventTime { get; set; }

    public DateTime PreviousEventTime { get; set; }

    public string ProcessName { get; set; }
    public string ActiveWindow { get; set; }

    public bool IsBrowser { get; set; }

    public int ClickCount { get; set; }

    public int KeystrokesCount { get; set; }

    public int Distance { get; set; }

    public string ExecutablePath { get; set; }
    public string VersionApp { get; set; }

    /// <summary>
    /// Nullable, unlike the int counters, so a missing reading stays distinct from zero.
    /// </summary>
    public float? CpuUsage { get; set; }

    public float? MemoryUsage { get; set; }

    public int? WorkingProgramId { get; set; }

    public WorkingProgram WorkingProgram { get; set; }
}
