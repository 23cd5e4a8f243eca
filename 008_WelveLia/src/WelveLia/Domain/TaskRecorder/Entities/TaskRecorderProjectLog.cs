using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.TaskRecorder.Interfaces;

namespace WelveLia.Domain.TaskRecorder.Entities;

public class TaskRecorderProjectLog : ITaskRecorderLog<TaskRecorderProjectLogNode, TaskRecorderProjectLogEvent>
{
    /// <inheritdoc/>
    [Key]
    public Guid Id { get; set; }

    /// <inheritdoc/>
    public DateTime CreatedAt { get; set; }

    /// <inheritdoc/>
    public TimeSpan LogDuration { get; set; }

    /// <inheritdoc/>
    public ICollection<TaskRecorderProjectLogNode> Nodes { get; set; } = [];

    /// <inheritdoc/>
    public ICollection<TaskRecorderProjectLogEvent> LogEvents { get; set; } = [];
    /// <inheritdoc/>
    public ICollection<TaskRecorder> Recorders { get; set; } = [];

    /// <summary>
    /// Source TaskRecordProject
    /// </summary>
    public Guid TaskRecordProjectId { get; set; }

    /// <summary>
    /// Source UserTaskRecord
    /// </summary>
    public int? SourceRecordId { get; set; }

    public bool ActionsMarked { get; set; }
    public DateTime? ActionsMarkedDateTime { get; set; }
    public TaskRecorderProjectLogSettings? Settings { get; set; }

    public UserTaskRecord? SourceRecord { get; set; }

    /// <summary>
    /// True when the log has recorders and each records its own events (no data model) or in a data model whose
    /// provider is supported.
    /// </summary>
    public bool IsDataModelProviderSupported(IReadOnlySet<string> supportedTypes) =>
        Recorders.Count > 0 && Recorders.All(x => x.DataModel == null || supportedTypes.Contains(x.DataModel.Provider));

    /// <summary>
    /// A null LogEvents counts as 0; the list is built only to be counted.
    /// </summary>
    [NotMapped]
    public int EventsCount =>
        (LogEvents ?? [])
            .ToList()
            .Count;

    /// <summary>
    /// Percentage of events not covered by Record nodes, to two decimals. Example: 200 events and
    /// 50 Record nodes give (200 - 50) * 100 / 200 = 75.00.
    /// </summary>
    [NotMapped]
    public decimal MarkedPercentage
    {
        get
        {
            // Guards the division when there are no events.
            if (EventsCount == 0)
                return 0;

            // Nodes must not be null here; only LogEvents gets a null fallback.
            var result = ((decimal)(EventsCount - Nodes.Count(x => x.NodeType == LogNodeType.Record)) * 100) / EventsCount;
            // Math.Round on decimal rounds half to even, so 12.345 becomes 12.34.
            result = Math.Round(result, 2);

            return result;
        }
    }
}
