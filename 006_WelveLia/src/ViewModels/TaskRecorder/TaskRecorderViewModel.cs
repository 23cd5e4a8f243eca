/*
 * Read models for task recorders and what they capture: a full recorder view, a lighter search
 * variant, a short identity form, record series, single records with their events, and element
 * details for those events. The recorder and search types refer to themselves through
 * LinkedMonitors, so linked monitors nest as objects of the same shape.
 */
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Entities.Calendar;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Helpers;
using WelveLia.ViewModels.Storage;
using System.Text.Json.Serialization;

namespace WelveLia.ViewModels.TaskRecorder;

/// <summary>
/// Full recorder view holding identity, status and licensing flags, organisation fields as both
/// names and ids, activity timestamps, series, and schedule data.
/// </summary>
public class TaskRecorderViewModel
{
    public int Id { get; set; }
    public Guid GuidIdentifier { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string Status { get; set; }
    public DateTime CreationTime { get; set; }
    public DateTime UpdatedAt { get; set; }
    public byte LicensedMode { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime LastSeen { get; set; }       
    public bool IsDarkRecorder { get; set; }
    public bool IsTickModeEnabled { get; set; }
    public string Department { get; set; }
    public string Position { get; set; }
    public string Employee { get; set; }
    public LinkedToOhsStatusType LinkedToOhsStatus { get; set; }
    public string DepartmentId { get; set; }
    public string PositionId { get; set; }
    public string EmployeeId { get; set; }
    public bool HasDataIssues { get; set; } = false;
    public DateTime LastActivityDarkAt { get; set; }
    public DateTime LastActivityTickAt { get; set; }
    public List<TaskRecordSeriesViewModel> TaskRecordSeriesList { get; set; }
    /// <summary>
    /// Null by default; LinkedToMonitorId and LinkedMonitors are separate properties, and nothing
    /// here keeps them consistent with each other.
    /// </summary>
    public int? LinkedToMonitorId { get; set; } = null;
    public List<TaskRecorderViewModel> LinkedMonitors { get; set; }
    public bool LightRecorderLicensed { get; set; }
    public bool DarkRecorderLicensed { get; set; }
    public bool Activated { get; set; }
    public string Version { get; set; }
    public bool IsVersionObsolete { get; set; }
    public bool AddToGrayRecorderRuleAllowed { get; set; }
    //  For schedule tab
    public string RecorderTimeZone { get; set; }
    /// <summary>
    /// These two lists hold domain entities directly rather than view models, so their serialized
    /// shape follows the entity classes.
    /// </summary>
    public List<TaskRecorderSchedule> Schedules { get; set; }
    public List<TaskRecorderAbsence> Absences { get; set; }
    public long EventsVolume { get; set; }
    /// <summary>
    /// Has no setter and calls AppHelper.GetAppVersion on every read, so it returns whatever that
    /// helper reports at that moment rather than a stored value, and deserialization cannot fill
    /// it.
    /// </summary>
    public string PsVersion { get => AppHelper.GetAppVersion(); }
}

/// <summary>
/// Search-result counterpart of the recorder view: it drops timestamps, organisation ids and
/// schedule data, and adds counts of universal records and processes found.
/// </summary>
public class TaskRecorderProcessSearchViewModel
{
    public int Id { get; set; }
    public Guid GuidIdentifier { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public byte LicensedMode { get; set; }
    public bool IsDeleted { get; set; }
    public bool IsDarkRecorder { get; set; }
    public bool IsTickModeEnabled { get; set; }
    public string Department { get; set; }
    public string Position { get; set; }
    public int? LinkedToMonitorId { get; set; } = null;
    public List<TaskRecorderProcessSearchViewModel> LinkedMonitors { get; set; }
    public bool LightRecorderLicensed { get; set; }
    public bool DarkRecorderLicensed { get; set; }
    public bool Activated { get; set; }
    public string Version { get; set; }
    public string Status { get; set; }
    public bool IsVersionObsolete { get; set; }
    public int UniversalRecordsCount { get; set; }
    public int UniversalProcessesFoundCount { get; set; }
    public bool HasDataIssues { get; set; }
}

public class TaskRecorderShortViewModel
{
    public int Id { get; set; }
    public Guid GuidIdentifier { get; set; }
    public string Name { get; set; }
    public int? LinkedToMonitorId { get; set; } = null;
}

/// <summary>
/// One record series with counts, per-recorder dictionaries, the recorders involved, and the state
/// of universal record processing.
/// </summary>
public class TaskRecordSeriesViewModel
{
    public int Id { get; set; }
    public int Index { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public string AutorMail { get; set; }
    public DateTime? DeadLine { get; set; }
    public int SeriesCount { get; set; }
    public int SeriesRecordsCount { get; set; }
    /// <summary>
    /// Both dictionaries are keyed by int; RecorderProjectStats stores its values as object, so
    /// JSON output follows each value's runtime type and no shape is fixed here.
    /// </summary>
    public Dictionary<int, int> RecordersSeriesCount { get; set; }
    public Dictionary<int, object> RecorderProjectStats { get; set; }
    public List<int> RecorderIds { get; set; }
    public List<TaskRecorderShortViewModel> Recorders { get; set; }
    public Guid? RecordedProcessId { get; set; }
    public List<string> RecordsLoadedToProjects { get; set; }
    public bool IsAllowToEdit { get; set; }
    public double PsuEstimate { get; set; }
    /// <summary>
    /// Nullable, so the job status may be absent; the enum is referenced by its full namespace.
    /// </summary>
    public WelveLia.Domain.TaskMining.Enums.JobStatusType? UniversalRecordsJobStatus { get; set; }
    public bool UniversalRecordsMarkupInProgress { get; set; }
}

/// <summary>
/// A single record with its time span, event count, the projects it was loaded into, the full
/// recorder view, metadata, and its events.
/// </summary>
public class TaskRecordViewModel
{
    public int Id { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public int EventCount { get; set; }
    public List<string> LoadedToProjects { get; set; }
    public TaskRecorderViewModel Recorder { get; set; }
    public List<MetadataDimensional> RecordMetadata { get; set; }
    public List<EventDimensionalViewModel> Events { get; set; }
}

/// <summary>
/// One captured event, with keyboard and click flags and lock-key states alongside screen
/// coordinates, an optional screenshot, and UI element details.
/// </summary>
public class EventDimensionalViewModel
{
    public string Id { get; set; }
    public DateTime EventTime { get; set; }
    public bool IsKeyboardEvent { get; set; }
    public string Keys { get; set; }
    public bool CapsLock { get; set; }
    public bool NumLock { get; set; }
    public bool ScrollLock { get; set; }
    public bool IsClickEvent { get; set; }
    public string Type { get; set; }
    public string Description { get; set; }
    public string OnUIElement { get; set; }
    public Guid? ScreenshotId { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public MetadataDimensional MetadataDimensional { get; set; }
    public XPathDetailsViewModel XPathDetails { get; set; }
}

public class XPathDetailsViewModel
{
    public string ElementType { get; set; }
    public string ElementName { get; set; }
    public string AutomationId { get; set; }
}
