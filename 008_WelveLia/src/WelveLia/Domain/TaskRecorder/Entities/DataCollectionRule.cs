/*
 * A named rule choosing a recording mode and, through one switch each, which data gets collected:
 * mouse wheel, web activity, screenshots and their frame, process and executable details, window,
 * CPU, memory, URL, keyboard input or its hash, and SAP; many recorders can share one rule.
 */
using System.ComponentModel.DataAnnotations;
using WelveLia.Domain.TaskRecorder.Enums;

namespace WelveLia.Domain.TaskRecorder.Entities;

public class DataCollectionRule
{
    [Key]
    public Guid Id { get; set; }
    public string Name { get; set; }

    public TaskRecorderMode Mode { get; set; }

    public bool MouseWheelAction { get; set; }

    public bool WebActivities { get; set; }

    public bool Screenshot { get; set; }

    public bool ScreenshotAreaFrame { get; set; }

    public bool ProcessName { get; set; }

    public bool ExecutablePath { get; set; }
    public bool VersionApp { get; set; }

    public bool ActiveWindow { get; set; }

    public bool CpuUsage { get; set; }

    public bool MemoryUsage { get; set; }

    public bool CurrenUrl { get; set; }

    public bool InputKeyboard { get; set; }

    public bool HashInputKeyboard { get; set; }

    public bool SapEnable { get; set; }

    public bool DefaultRule { get; set; }

    public List<TaskRecorder> TaskRecorders { get; set; }
}
