/*
 * Reads and writes recorder activity data and working programs. It covers event and program
 * queries by filter, event inserts, pivot data, paged and searchable process names, and create,
 * update and delete for working programs. Imports come from a QueryData file and exports return
 * bytes. No member takes a cancellation token.
 */
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Interfaces;
using WelveLia.DTOs.TaskRecorder;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Models.EVVIVIOTaskRecorder;
using WelveLia.SerializationTypes;

namespace WelveLia.Services.TaskMining.Interfaces;

public interface IDarkRecorderService
{
    Task<ActivityEventViewModel> GetActivityEvents(ActivityEventsFilter activityEventsFilter);
    Task<IEnumerable<ActivityProgram>> GetActivityPrograms(ActivityEventsFilter activityEventsFilter);
    Task<int> InsertEvents(List<CreateUserActivityRequest> activities);
    /// <summary>
    /// T must implement IBaseActivityPivot and have a parameterless constructor; id may be null.
    /// </summary>
    Task<IEnumerable<T>> GetPivotData<T>(Guid? id, bool disableGrouping) where T : IBaseActivityPivot, new();
    Task<IEnumerable<WorkingProgram>> GetWorkingPrograms();
    /// <summary>
    /// page and pageSize set the page, and onlyNew defaults to false in both the plain and the
    /// search variant.
    /// </summary>
    Task<List<ProcessNameFromEventsDto>> GetProcessNamesFromActivityEventsAsync(int page, int pageSize,
        bool onlyNew = false);

    Task<List<ProcessNameFromEventsDto>> SearchProcessNamesFromActivityEventsAsync(
        string key, int page, int pageSize,
        bool onlyNew = false);

    Task<WorkingProgram> AddWorkingProgram(WorkingProgram program);
    Task<WorkingProgram> UpdateWorkingProgram(WorkingProgram program);
    Task DeleteWorkingProgram(int id);
    Task<IEnumerable<string>> GetDepartmentsList();
    Task<bool> ImportWorkingPrograms(QueryData file);
    Task<byte[]> ExportWorkingProgramsList();
    Task<byte[]> ExportActivityPrograms(bool includeUrls);
    Task AddWorkingPrograms(List<WorkingProgram> programs);
}
