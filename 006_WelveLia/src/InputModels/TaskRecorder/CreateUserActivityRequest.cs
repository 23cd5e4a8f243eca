/*
 * Reports one activity sample from a recorder: foreground process and window, input counts, app
 * version, and optional CPU and memory usage.
 */
namespace WelveLia.InputModels.TaskRecorder;

public record CreateUserActivityRequest
{
    public int TaskRecorderId { get; set; }
    public DateTime EventTime { get; set; }
    public DateTime PreviousEventTime { get; set; }
    /// <summary>
    /// These strings are non-nullable but not marked Required, so a missing value deserializes as
    /// null.
    /// </summary>
    public string ProcessName { get; set; } = null!;
    public string ActiveWindow { get; set; } = null!;
    public bool IsBrowser { get; set; }
    public int ClickCount { get; set; }
    public int KeystrokesCount { get; set; }
    public int Distance { get; set; }
    public string? ExecutablePath { get; set; }
    public string VersionApp { get; set; } = null!;
    public float? CpuUsage { get; set; }
    public float? MemoryUsage { get; set; }
}
