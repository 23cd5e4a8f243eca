/*
 * Holds a versioned recorder policy with agent settings and a map from mode to event category to
 * restriction. Each restriction pairs a scope with the process-name filters that apply to it.
 */
using System.Text.Json.Serialization;
using TaskRecorder.Shared.Enums;

namespace TaskRecorder.Shared.Models.RecordingRules;

public class RecorderPolicy
{
    public int Version { get; set; }

    /// <summary>
    /// Настройки агента
    /// </summary>
    public AgentSettings RecorderSettings { get; set; }

    /// <summary>
    /// Маппинг [RecorderMode] -> [EventCategory] -> [RecordRestriction]
    /// </summary>
    public Dictionary<TaskRecorderMode, Dictionary<EventCategory, RecordingRestriction>> Restrictions { get; set; } = new();
}

public class RecordingRestriction
{
    public RestrictionScope Scope { get; set; }

    /// <summary>
    /// Has no initializer, so it stays null until something assigns it.
    /// </summary>
    public List<ApplicationFilter> ProcessNameFilters { get; set; }
}
