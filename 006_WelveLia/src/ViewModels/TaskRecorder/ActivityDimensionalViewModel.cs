/*
 * Describes one recorded activity event: its time and the previous event's time, the foreground
 * process and window, and the clicks, keystrokes and distance counted for it.
 */
using WelveLia.Domain.TaskRecorder.Entities;

namespace WelveLia.ViewModels.TaskRecorder;

public class ActivityDimensionalViewModel
{
    public int Id { get; set; }
    /// <summary>
    /// The type is fully qualified because inside this namespace the bare name TaskRecorder
    /// resolves to the namespace.
    /// </summary>
    public WelveLia.Domain.TaskRecorder.Entities.TaskRecorder Recorder { get; set; }
    public DateTime EventTime { get; set; }
    public DateTime PreviousEventTime { get; set; }
    public string ProcessName { get; set; }
    public string ActiveWindow { get; set; }
    public bool IsBrowser { get; set; }
    public int ClickCount { get; set; }
    public int KeystrokesCount { get; set; }
    public int Distance { get; set; }
    public bool IsWorkingProgram { get; set; }
    public string ExecutablePath { get; set; }
    public string VersionApp { get; set; }
    /// <summary>
    /// CPU and memory usage are nullable, so an event may carry no resource sample.
    /// </summary>
    public float? CpuUsage { get; set; }
    public float? MemoryUsage { get; set; }
}
