/*
 * Mutable view model for one log in a task-recorder project. It holds the log's creation time,
 * duration, the recorders and source record it came from, and its event counts with how many
 * events were marked.
 */
using WelveLia.Shared.Extensions;

namespace WelveLia.ViewModels.TaskRecorder;

public class TaskRecorderProjectLogViewModel
{
    public Guid Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? ProcessTitle { get; set; }
    public TimeSpan LogDuration { get; set; }
    public Guid TaskRecordProjectId { get; set; }
    public List<TaskRecorderShortViewModel> Recorders { get; set; }
    public int SourceRecordId { get; set; }
    public string SourceRecordSeriesName { get; set; }
    public int EventsCount { get; set; }
    public int MarkedEvents { get; set; }
    /// <summary>
    /// Stored as set: nothing in this class computes it from EventsCount and MarkedEvents.
    /// </summary>
    public decimal MarkedPercentage { get; set; }
}
