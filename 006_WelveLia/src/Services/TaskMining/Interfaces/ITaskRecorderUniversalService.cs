/*
 * Handles universal recorder logs in projects. Hangfire jobs load logs into projects, mark them up
 * and cancel markup, and separate methods queue those runs. Queries return logs, processes,
 * actions and monitors, with a total count for the tables. Recorders can be added to or removed
 * from projects.
 */
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.ViewModels.TaskRecorder;
using Hangfire;

namespace WelveLia.Services.TaskMining.Interfaces;


public interface ITaskRecorderUniversalService
{
    /// <summary>
    /// The three methods below carry Hangfire's Queue attribute, so jobs created from them run on
    /// the task-mining queue.
    /// </summary>
    [Hangfire.Queue("task-mining")]
    Task LoadUniversalLogsToProjectsAndMarkup(CancellationToken ct);
    [Hangfire.Queue("task-mining")]
    Task AddUniversalLogsToProject(Guid projectId, bool isManual = false);
    [Hangfire.Queue("task-mining")]
    Task CancelMarkup(Guid projectId);

    /// <summary>
    /// QueueSearchProcesses and QueueCancelMarkup carry no Queue attribute themselves and take the
    /// same project id as the jobs above.
    /// </summary>
    Task QueueSearchProcesses(Guid projectId, Guid[] logIds,  bool isManual = false, MarkupType markupType = MarkupType.SearchBySeries);
    Task QueueCancelMarkup(Guid projectId);

    Task<List<UniversalRecorderLog>> GetUniversalLogs(int? monitorId = null);
    Task<(IEnumerable<UniversalRecorderLog> Items, int totalCount)> GetUniversalLogs(Guid projectId, EvvivioTableFilter? filter = null);
    Task<(IEnumerable<UniversalRecorderProcess> Items, int totalCount)> GetUniversalProjectProcess(Guid projectId, EvvivioTableFilter? filter = null);
    Task<(IEnumerable<UniversalRecorderLogAction> Items, int totalCount)> GetUnversalRecorderProcessActions(Guid processId, EvvivioTableFilter? filter = null);

    Task<int?> GetExistUniversalRecordId(CreateUserTaskRecordRequest userTaskRecordRequest);

    Task CancelUniversalLogMarkup(Guid projectId, Guid[] logIds);

    Task<bool> GetChangeProjectMarkupTypeAvailability(Guid projectId);

    /// <summary>
    /// AddProjectRecorders takes an array of project ids, while RemoveProjectRecorders takes a
    /// single one.
    /// </summary>
    Task AddProjectRecorders(Guid[] projectId, int[] recorderIds);

    Task RemoveProjectRecorders(Guid projectId, int[] recorderIds);

    Task<List<GrayUserEvent>> GetUnversalRecorderProcessActionEvents(Guid actionId);

    Task<TaskRecorderListResult<TaskRecorderProcessSearchViewModel>> GetUniversalProjectMonitors(Guid projectId, TaskRecorderFilter? filter = null);
}
