/*
 * Manages task record series in two forms: view models listed for a user or for one recorder, and
 * entities listed by recorder id. A series can be added under an optional project and automation
 * candidate, then updated or deleted by its integer id.
 */
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.ViewModels.TaskRecorder;

namespace WelveLia.Services.TaskMining.Interfaces;

public interface ITaskRecordSeriesService
{
    Task<List<TaskRecordSeriesViewModel>> GetTaskRecordSeriesList(UserDto user, CancellationToken cToken);
    Task<IEnumerable<TaskRecordSeries>> GetTaskRecordSeriesList(int recorderId);
    Task<List<TaskRecordSeriesViewModel>> GetSeriesForRecorder(int recorderId, CancellationToken ct = default);
    Task<int> AddNewTaskRecordSeries(TaskRecordSeries taskRecordSeries, Guid? projectId, Guid? automationCandidateId = null);
    Task<TaskRecordSeries> UpdateTaskRecordSeries(TaskRecordSeries updateModel);
    Task DeleteTaskRecordSeries(int id);
}
