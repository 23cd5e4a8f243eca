/*
 * Persisted series of task records with a title, author, deadline and target count, linked to
 * recorders, projects, an automation candidate and its records. It supports sharing: ShareTo and
 * ShareSelfAsOwner append share rows stamped with the series Id, and CreateNewRequest builds an
 * access request for it. UpdateValidation merges an edited copy into this instance field by field.
 * SeriesRecordsCount and RecorderIds are marked NotMapped, so they live only in memory and are not
 * stored with the entity.
 */
using WelveLia.Domain.Common.Entities;
using WelveLia.Domain.Common.Entities.Share;
using WelveLia.Domain.TaskRecorder.Entities.Share;
using WelveLia.Shared.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.TaskRecorder.Entities;

public class TaskRecordSeries : AuditableEntity,
    IShareable<TaskRecordSeriesShare, TaskRecordSeriesAccessRequest>,
    IShareToUser
{
    /// <summary>
    /// TaskRecordSeries identifier
    /// </summary>
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// TaskRecordSeries title
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// TaskRecordSeries description
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// TaskRecordSeries author
    /// </summary>
    public string? AutorMail { get; set; }

    /// <summary>
    /// TaskRecordSeries deadline
    /// </summary>
    public DateTime? DeadLine { get; set; }

    /// <summary>
    /// Series ready to complete count
    /// </summary>
    public int SeriesCount { get; set; }

    /// <summary>
    /// Overall count of recorders, who have sent 'Ready' series records
    /// </summary>
    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public int SeriesRecordsCount { get; set; }

    [System.ComponentModel.DataAnnotations.Schema.NotMapped]
    public List<int>? RecorderIds { get; set; }

    public List<TaskRecorder>? Recorders { get; set; }

    public Guid? RecordedProcessId { get; set; }

    public List<TaskRecorderProject>? TaskRecorderProjects { get; set; }

    public Guid? AutomationCandidateId { get; set; }
    public AutomationCandidate? AutomationCandidate { get; set; }
    public virtual ICollection<UserTaskRecord> TaskRecords { get; set; }
    public List<TaskRecordSeriesShare> Shares { get; set; } = [];
    public List<TaskRecordSeriesAccessRequest> AccessRequests { get; init; } = [];

    /// <summary>
    /// Returns a new request stamped with the current Id, but does not add it to AccessRequests;
    /// the caller decides where it goes.
    /// </summary>
    public TaskRecordSeriesAccessRequest CreateNewRequest(
        string requestBy,
        string? comment = null)
    {
        return new TaskRecordSeriesAccessRequest()
        {
            TaskRecordSeriesId = Id,
            RequestedBy = requestBy,
            Comment = comment
        };
    }

    /// <summary>
    /// Shares the series with the caller as both writer and creator, the two AccessRole flags
    /// combined with a bitwise OR.
    /// </summary>
    public void ShareSelfAsOwner(string userId) => ShareTo(userId, userId, AccessRole.Writer | AccessRole.Creator);

    /// <summary>
    /// Each call appends a new share carrying the current Id; an existing share for the same user
    /// is not looked up or replaced.
    /// </summary>
    public void ShareTo(string sharedBy, string sharedTo, AccessRole role)
    {
        Shares.Add(new()
        {
            TaskRecordSeriesId = Id,
            Role = role,
            SharedBy = sharedBy,
            SharedTo = sharedTo,
        });
    }

    /// <summary>
    /// Copies only fields that carry a value. Empty or null strings, a null deadline or process id,
    /// and a SeriesCount of 0 leave the current value in place, so none of these can be cleared or
    /// reset to 0 through this method.
    /// </summary>
    public void UpdateValidation(TaskRecordSeries updatedTask)
    {
        if (!string.IsNullOrEmpty(updatedTask.Title))
            Title = updatedTask.Title;

        if (!string.IsNullOrEmpty(updatedTask.Description))
            Description = updatedTask.Description;

        if (!string.IsNullOrEmpty(updatedTask.AutorMail))
            AutorMail = updatedTask.AutorMail;

        // SpecifyKind relabels the time as UTC without shifting it: 10:00 of any kind is stored as
        // 10:00 UTC.
        if (updatedTask.DeadLine != null)
            DeadLine = DateTime.SpecifyKind(updatedTask.DeadLine.Value, DateTimeKind.Utc);

        if (updatedTask.SeriesCount != 0)
            SeriesCount = updatedTask.SeriesCount;

        if (updatedTask.RecordedProcessId != null)
            RecordedProcessId = updatedTask.RecordedProcessId;
    }
}
