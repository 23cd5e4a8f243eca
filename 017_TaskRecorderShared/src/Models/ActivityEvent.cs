/*
 * Holds one recorded activity sample: process and window identity, resource usage, input counts,
 * and its own and the previous event's time. The Newtonsoft JsonIgnore marks keep the URL,
 * recorder mode, SeeTime and cursor position out of JSON output, but ToString still prints them.
 */
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using Newtonsoft.Json;
using TaskRecorder.Shared.Enums;

namespace TaskRecorder.Shared.Models;

public class ActivityEvent
{
    public int Id { get; set; }
    public int? TaskRecorderId { get; set; }
    public DateTime EventTime { get; set; }
    public DateTime PreviousEventTime { get; set; }
    public int ProcessId { get; set; }
    public string ProcessName { get; set; }
    public string ActiveWindow { get; set; }
    public string ExecutablePath { get; set; }
    public string VersionApp { get; set; }
    public float CpuUsage { get; set; }
    public float MemoryUsage { get; set; }
    public bool IsBrowser { get; set; }
    public int ClickCount { get; set; }
    public int KeystrokesCount { get; set; }
    public int Distance { get; set; }
    [JsonIgnore] public string CurrentUrl { get; set; }
    [JsonIgnore] public TaskRecorderMode RecorderMode { get; set; }
    [JsonIgnore] public double SeeTime { get; set; }
    [JsonIgnore] public Point Position { get; set; }

    public override string ToString()
    {
        // Builds "Name=value" pairs for every public property, the JsonIgnore ones included, and
        // joins them with ";". A null string prints as "Name=", and Position prints in Point's own
        // text form.
        var data = typeof(ActivityEvent).GetProperties()
            .Select(prop => $"{prop.Name}={prop.GetValue(this)}")
            .ToArray();
        return string.Join(";", data);
    }
}
