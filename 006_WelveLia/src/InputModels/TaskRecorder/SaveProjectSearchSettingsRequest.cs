/*
 * Saves a project's search settings: name, application list, auto-update flag, min/max ranges for
 * duration and event count, a skip limit, a compliance percentage and an event mask.
 */
namespace WelveLia.InputModels.TaskRecorder;


public class SaveProjectSearchSettingsRequest
{
    public string ProjectName { get; set; }

    /// <summary>
    /// Starts as an empty array, so it is never null unless null is assigned to it.
    /// </summary>
    public string[] Applications { get; set; } = [];

    public bool AutoUpdate { get; set; }

    public long DurationMin { get; set; }

    public long DurationMax { get; set; }

    public int EventsCountMin { get; set; }

    public int EventsCountMax { get; set; }

    public int SkipEventsMax { get; set; }

    public int CompliancePercentage { get; set; }

    public EventMaskRequest EventMaskSetting { get; set; }
}
