/*
 * Handles task records (logs): lookups by integer id or synchronisation id, and creating or
 * updating data from one request type. It also attaches logs to projects, uploads and fetches
 * screenshots, and converts a record into a generic log shape.
 */
using Microsoft.AspNetCore.Http;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Interfaces;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.ViewModels.TaskRecorder;

namespace WelveLia.Services.TaskMining.Interfaces;

public interface ITaskRecordService
{
    Task<List<TaskRecordViewModel>> GetTaskRecordLogsList(int? recordSeriesId);
    Task<int?> GetTaskRecordLogIdBySynchronisationId(Guid synchronisationId);
    Task<UserTaskRecord> GetTaskRecordLogWithDetails(int logId);
    Task AddLogToProject(IEnumerable<int>? logIds, Guid[] projectIds);
    /// <summary>
    /// Each of T, U and V must have a parameterless constructor, so an implementation can create
    /// the log, its nodes and its events itself.
    /// </summary>
    T ParseTaskRecordToLog<T, U, V>(UserTaskRecord taskRecord, UserEventMaskSetting eventMaskSettings)
        where T : ITaskRecorderLog<U, V>, new()
        where U : ITaskRecorderLogNode, new()
        where V : ITaskRecorderLogEvent, new();
    Task DeleteTaskRecordLog(int id);
    Task<int> CreateTaskRecord(CreateUserTaskRecordRequest userTaskRecordRequest);
    Task AddLogToProjectBySynchronisationId(Guid synchronisationId);
    Task<int> UpdateRecordData(CreateUserTaskRecordRequest userTaskRecordRequest);
    Task InsertImages(IFormFileCollection files);
    Task<byte[]> GetTaskRecordScreenshot(Guid id, int resolution = 100);
}
