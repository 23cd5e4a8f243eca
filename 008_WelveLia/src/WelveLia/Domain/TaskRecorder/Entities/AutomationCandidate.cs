/*
 * Describes an automation candidate taken from a source run, local id and department, with a JSON
 * snapshot that defaults to an empty object, linked series, and hidden user events stored as child
 * rows pairing a candidate Guid with an event id.
 */
using System.ComponentModel.DataAnnotations;

using WelveLia.Domain.Common.Entities;

using WelveLia.Domain.TaskRecorder.Enums;

namespace WelveLia.Domain.TaskRecorder.Entities;

public class AutomationCandidate : AuditableEntity
{
    public string Name { get; set; } = string.Empty;

    public string Description { get; set; }

    public AutomationCandidateSourceKind SourceKind { get; set; }

    public int SourceRunId { get; set; }

    public int SourceLocalId { get; set; }

    public string SourceDepartment { get; set; }

    public string SourceSnapshotJson { get; set; } = "{}";

    public List<TaskRecordSeries> Series { get; set; } = new();

    public List<AutomationCandidateHiddenEvent> HiddenEvents { get; set; } = new();
}

public class AutomationCandidateHiddenEvent
{
    [Key]
    public int Id { get; set; }

    public Guid AutomationCandidateId { get; set; }

    public int UserEventId { get; set; }
}
