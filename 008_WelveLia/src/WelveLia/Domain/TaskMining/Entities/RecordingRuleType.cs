/*
 * Recording rule kinds; each Description repeats its member name, so it reads like ToString.
 */
using System.ComponentModel;

namespace WelveLia.Domain.TaskMining.Entities;

public enum RecordingRuleType
{
    [Description("Default")]
    Default,
    [Description("Custom")]
    Custom,
    [Description("RecordingMonitors")]
    RecordingMonitors
}
