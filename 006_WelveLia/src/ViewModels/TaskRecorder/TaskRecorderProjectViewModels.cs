using WelveLia.Domain.TaskRecorder.Enums;

namespace WelveLia.ViewModels.TaskRecorder;

/// <summary>
/// View model for task project page
/// </summary>
public class TaskRecorderProjectDetails
{
	/// <summary>
	/// Checkmark (List of all available recordings with duration and processed status + duration of successful recordings with Automation Potential marked)
	/// </summary>
	public List<TaskRecorderProjectLogViewModel> Logs { get; set; } = [];

	/// <summary>
	/// List of records
	/// </summary>
	public List<TaskRecordSeriesViewModel> TaskRecordSeriesList { get; set; } = [];

	/// <summary>
	/// Universal Recorders list for Summary tab
	/// </summary>
	public List<TaskRecorderViewModel> UniversalRecorders { get; set; } = [];

	/// <summary>
	/// Branched off from the Tasks
	/// </summary>
	public Guid Id { get; set; }

	/// <summary>
	/// Checkmark A date when file was uploaded
	/// </summary>
	public DateTime CreatedAt { get; set; }

	/// <summary>
	/// Checkmark
	/// </summary>
	public string? Name { get; set; }

	/// <summary>
	/// Checkmark The Sum of all Scenarios
	/// </summary>
	public int LogsCount { get; set; }


	/// <summary>
	/// Checkmark It is a list of all captured events across all Recorders added to the project (Ticked and both).
	/// </summary>
	public int EventsCount { get; set; }

	/// <summary>
	/// Checkmark Total count of unique actions defined in Dark mode.
	/// </summary>
	public int TasksCount { get; set; }

	/// <summary>
	/// Checkmark Total count of unique action instances defined in Dark mode.
	/// </summary>
	public int TasksInstancesCount { get; set; }

	/// <summary>
	/// Checkmark Number of actions that are in use (having at least 1 recorded instance) to the Total number of Actions.
	/// </summary>
	public double LogCoverage { get; set; }


	/// <summary>
	/// In seconds
	/// </summary>
	public int DurationAvg { get; set; }

	/// <summary>
	/// Checkmark Average value for instances in a project. Logic should be similar to Duration Avg.
	/// </summary>
	public int EventsCountAvg { get; set; }

	/// <summary>
	/// Checkmark Mark (Grey dot) - Means that nothing was uploaded at this level yet.
	/// A-OK (Green dot)
	/// Processing... (Red spinner) → Will be the status when a specific stage of processing is 
	/// still ongoing(Data being used elsewhere).
	/// Processing error (Red dot) → Will be the status when any process in the data analyzer fails.
	/// Might there scenarios where we for some reason still can't show Even the partial data, 
	/// when called to an ongoing process
	 /// </summary>
	 public required string Status { get; set; }

    /// <summary>
    /// Checkmark (If project doesn’t have status green The task text is greyed out, otherwise if it does have status green it is blue)
    /// If the Project has IsSource = true, return SourceProjectId of this project. 
    /// If this project has Status != green, return the SourceProjectId of this project. 
    /// If this project has Status = green, return null
    /// </summary>
    public Guid? SourceProjectId { get; set; }

	/// <summary>
	/// Comes from processing settings, true if current project is in future
	/// </summary>
	public bool IsAllowToEdit { get; set; }

    public MarkupType MarkupType { get; set; }

    /// <summary>
    /// Checkmark This is the event List count that has ether Marker On, or Change Service Mode
    /// </summary>
    public int MarkedEventsCount { get; set; }

    /// <summary>
    /// Checkmark Fact PSU
    /// </summary>
    public float PsuFact { get; set; }

    /// <summary>
    /// Checkmark (can be null)
    /// </summary>
    public double? PsuEstimate { get; set; }

    /// <summary>
    /// Automation Complexity (0-100 scale, reverse of AutomationPotential)
    /// 0 = Highly automatable, 100 = Difficult to automate
    /// </summary>
    public int AutomationComplexity { get; set; }


	// Additional properties for universal recorders summary
	public int UniversalRecordersCount { get; set; }
	/// <summary>
	/// Counts records, not recorders. UniversalRecordersCount, just above, is the recorder count,
	/// and the two names differ by one letter.
	/// </summary>
	public int UniversalRecordsCount { get; set; }
	public bool UniversalLogsMarkupInProgress { get; set; }
    public int FoundProcessesCount { get; set; }
    /// <summary>
    /// Initialized with null! only to satisfy nullable analysis. The value really is null until
    /// something assigns it, despite the non-nullable type.
    /// </summary>
    public string DashboardSourceUrl { get; set; } = null!;

	// Recorders with data issues
	public bool HasDataIssues { get; set; }
	/// <summary>
	/// Set separately from HasDataIssues, and nothing in this class keeps a zero count and a false
	/// flag in step.
	/// </summary>
	public int CountRecordersWithDataIssues { get; set; }
	/// <summary>
	/// Both ids are nullable and independent, so either one may be set without the other.
	/// </summary>
	public Guid? ActionCatalogId { get; set; }
	public Guid? ActionCatalogFieldId { get; set; }
}

/// <summary>
/// View model for row that represents Task Record without recorded tasks, shown for summary page for universal recorders project
/// </summary>
public class GrayRecorderActionViewModel
{

	public Guid Id { get; set; }

	/// <summary>
	/// Nullable, so views must handle a row without a name.
	/// </summary>
	public string? Name { get; set; }

	/// <summary>
	/// In top to bottom order, how many actions from this particular recorder have appeared in Logged Snippets tab
	/// </summary>
	public int TotalCount { get; set; }
}

/// <summary>
/// View rmodel for process map node
/// </summary>
public class ProjectProcessMapNodeViewModel
{
	/// <summary>
	/// Node Guid
	/// </summary>
	public Guid Id { get; set; }

	/// <summary>
	/// Node text
	/// </summary>
	public string? Text { get; set; }

	/// <summary>
	/// Is node exported...
	/// </summary>
	public bool IsExported { get; set; }
}

/// <summary>
/// Per-action row. PsuFact is double? here but float on TaskRecorderProjectDetails, so copying
/// values between the two needs a cast and a null check.
/// </summary>
public class TaskRecorderProjectActionViewModel
{
    /// <summary>
    /// Checkmark
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Checkmark The name of a Task found.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Double, unlike the int EventsCount on TaskRecorderProjectDetails, so fractional values can
    /// appear here and must be rounded or cast before mixing the two.
    /// </summary>
    public double EventsCount { get; set; }
    /// <summary>
    /// Column header: Cnt | Column value: Sum of all discovered recordings with this action. 
    /// </summary>
    public int TotalCount { get; set; }

    /// <summary>
    /// Double with no range enforced in this class.
    /// </summary>
    public double LogCoverage { get; set; }
    /// <summary>
    /// Holdovers Will come from the same Task Process Study.
    /// </summary>
    public int AverageTimeSeconds { get; set; }

    /// <summary>
    /// Count of distinct discovered options/parameters
    /// </summary>
    public int NumberOfOptions { get; set; }

    /// <summary>
    /// Data from process maps
    /// </summary>
    public int? MatchPercentage { get; set; }

    /// <summary>
    /// Checkmark Ps u fact is being calculated during recorders registration using following formula: round of((PsuEstimate/(double)duration), 4), where duration in seconds
    /// Checkmark (can be null )
    /// </summary>
    public double? PsuEstimate { get; set; }

    /// <summary>
    /// Checkmark Psu estimate is being calculated from registration form of project manager during registration new project using following formula: 
    /// PsuEstimate(sum for all events) = (((0.108 * CompletionTime) / 0.91239) / 0.8) / 3600
    /// </summary>
    public double? PsuFact { get; set; }
    /// <summary>
    /// Checkmark Optional params discovered
    /// </summary>
    public List<string>? OptionalParams { get; set; }
}
