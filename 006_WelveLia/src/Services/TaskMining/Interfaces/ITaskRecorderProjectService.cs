/*
 * Manages task recorder projects: listing and detail lookups, and creating, copying, updating,
 * archiving, restoring and deleting projects. It also imports record series and handles project
 * actions, systems and FTE precalculations. Further operations cover the process graph and map,
 * the dashboard URL, a linked action catalog and search settings.
 */
using WelveLia.Domain.TaskMining.Enums;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Entities.ProcessGraph;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.ViewModels.TaskRecorder;

namespace WelveLia.Services.TaskMining.Interfaces;

public interface ITaskRecorderProjectService
{
    /// <summary>
    /// The short list and the full list take the same arguments, and both return a nullable
    /// sequence, so a caller must handle null as well as an empty result.
    /// </summary>
    Task<IEnumerable<TaskRecorderProjectDetails>?> GetTaskRecorderProjectsShortList(UserDto user,
        CancellationToken cToken);

    Task<IEnumerable<TaskRecorderProjectDetails>?> GetTaskRecorderProjectsList(UserDto user, CancellationToken cToken);
    /// <summary>
    /// This overload takes only the project id; the next one adds the user and a cancellation
    /// token.
    /// </summary>
    Task<TaskRecorderProjectDetails?> GetTaskRecorderProjectDetails(Guid projectId);

    Task<TaskRecorderProjectDetails?> GetTaskRecorderProjectDetails(Guid projectId, UserDto user,
        CancellationToken cToken);

    /// <summary>
    /// Returns the TaskRecorderProject entity, whereas GetTaskRecorderProjectDetails returns
    /// TaskRecorderProjectDetails.
    /// </summary>
    Task<TaskRecorderProject?> GetProjectDetails(Guid projectId);

    Task<TaskRecorderProject> UpdateTaskRecordProject(CreateTaskRecorderProjectRequest taskRecorderProject,
        CancellationToken cToken = default);

    /// <summary>
    /// Takes an integer series id next to a Guid project id, matching the int keys
    /// ITaskRecordSeriesService uses for series.
    /// </summary>
    Task<TaskRecorderProjectDetails> ImportTaskRecordSeriesToProject(Guid projectId, int seriesId);

    Task ArchiveTaskRecordProject(Guid id);

    Task RestoreArchivedTaskRecordProject(Guid id);

    Task DeleteTaskRecordProject(Guid id);

    Task<List<string>> GetProjectSystems(Guid projectId);

    Task<List<TaskRecorderProjectActionViewModel>> GetProjectActions(Guid projectId,
        List<string> masksForMatch = null, 
        CancellationToken cToken = default);

    Task DeleteProjectAction(Guid projectId, Guid actionId);

    Task DeleteProjectTask(Guid projectId, int seriesId);

    Task<FtePrecalculations> GetFteProjectPrecalculations(Guid projectId);
    
    Task<ProcessGraph> GetProjectProcessGraph(Guid projectId, ProcessGraphRequest request, CancellationToken cToken = default);

    /// <summary>
    /// AddTaskRecorderProjectAsync and CreateProject take the same request type and both return a
    /// Guid.
    /// </summary>
    Task<Guid> AddTaskRecorderProjectAsync(CreateTaskRecorderProjectRequest projectRequest,
        CancellationToken cToken);

    Task<Guid> CreateProject(CreateTaskRecorderProjectRequest projectRequest, CancellationToken cToken);

    Task<bool> IsProjectNameUniqueAsync(string projectName, Guid? excludeProjectId = null, CancellationToken cToken = default);

    Task<Guid> CopyTaskRecorderProjectAsync(CreateOfCopyTaskRecorderProjectRequest copyFromId,
        CancellationToken cToken);

    /// <summary>
    /// Returns a list of projects for a map id, while GetFirstProjectByMapId returns a single
    /// project or null.
    /// </summary>
    Task<List<TaskRecorderProjectDetails>> GetProjectsByMapId(Guid mapId, CancellationToken cToken);

    Task<TaskRecorderProject?> GetFirstProjectByMapId(Guid mapId, CancellationToken cToken);

    Task<int> GetProjectActionsCount(Guid projectId, CancellationToken cToken);

    Task<List<ProjectProcessMapNodeViewModel>> GetProjectProcessMap(Guid projectId, CancellationToken cToken);

    Task UpdateProjectDashboardUrl(UpdateTaskRecorderProjectDashboardUrl projectRequest, CancellationToken cToken);
    
    Task LinkActionCatalogAsync(Guid projectId, LinkCatalogToProjectDto catalogId, CancellationToken cToken = default);
    
    Task<ProjectSearchSettingsDto> GetProjectSearchSettings(Guid projectId, CancellationToken cToken = default);

    /// <summary>
    /// Reads and writes use different types: ProjectSearchSettingsDto is returned, and
    /// SaveProjectSearchSettingsRequest is accepted.
    /// </summary>
    Task UpdateProjectSearchSettings(Guid projectId, SaveProjectSearchSettingsRequest request,
        CancellationToken cToken = default);

    Task<List<string>> GetProjectLogProcessNames(Guid projectId, CancellationToken cToken = default);
}
